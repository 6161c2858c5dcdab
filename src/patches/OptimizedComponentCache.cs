using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace ROR_O.patches;

// Lookups that transpiled FixedUpdate methods call instead of GetComponent<T>(), one entry per
// GameObject. Keys are held weakly, so an entry goes with its collected object.
internal static class OptimizedComponentCache
{
    private static readonly ConditionalWeakTable<GameObject, CharacterMotor> Motors = new();
    private static readonly ConditionalWeakTable<GameObject, Rigidbody> Rigidbodies = new();
    private static readonly ConditionalWeakTable<GameObject, HealthComponent> HealthComponents = new();

    internal static CharacterMotor GetCharacterMotor(GameObject gameObject) => Get(Motors, gameObject);

    internal static Rigidbody GetRigidbody(GameObject gameObject) => Get(Rigidbodies, gameObject);

    // Component.GetComponent<T>() searches the component's GameObject, so that entry serves it.
    internal static HealthComponent GetHealthComponentFromComponent(Component component) =>
        Get(HealthComponents, component.gameObject);

    private static T Get<T>(ConditionalWeakTable<GameObject, T> table, GameObject gameObject) where T : Component
    {
        // Only a live component is served. A miss or a destroyed one is looked up again, so a
        // component added or removed later is found as GetComponent would find it.
        if (table.TryGetValue(gameObject, out T cached) && cached) return cached;
        T found = gameObject.GetComponent<T>();
        if (found) table.AddOrUpdate(gameObject, found);
        return found;
    }
}
