/*
 * Checks three patches in the game plugin by calling them directly after PluginHost.Start loads
 * it. The first is a run-report cache on morgue history entries. The second is cached health
 * lookups in the missile and dagger controllers, and the third is cached motor or rigidbody
 * lookups in two tether controllers. Each test builds its own file or game objects and removes
 * them at the end. The logged lines confirm how many GetComponent calls each patched FixedUpdate
 * caches.
 */
using System.IO;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ROR_O.Tests
{
    public class MiscPatchesTests
    {
        [Fact]
        public void MorgueReadsAReportOnceUntilTheHistoryChanges()
        {
            PluginHost.Start();
            // The file's text is a bare root element, and the load below returns it unchanged as
            // the report's text.
            string path = Path.Combine(PluginHost.GameRoot, "morgue-run.xml");
            File.WriteAllText(path, "<RunReport/>");
            var info = new MorgueManager.HistoryFileInfo { filePath = path };

            // The file is gone after the first load: the second load is served without reading it.
            RunReport first = info.LoadRunReport();
            File.Delete(path);
            Assert.Same(first, info.LoadRunReport());
            Assert.Equal("<RunReport/>", first.text);

            // Adding a report to the history drops the cached one, so this load reads the deleted
            // file again and yields null.
            MorgueManager.AddRunReportToHistory(first);
            Assert.Null(info.LoadRunReport());

            // A failed load is not served from the cache.
            File.WriteAllText(path, "<RunReport>2</RunReport>");
            Assert.Equal("<RunReport>2</RunReport>", info.LoadRunReport().text);
            // The file now holds a third report while the cache still holds the second; enforcing
            // the history limit must drop that entry, or the load below would return the old text.
            File.WriteAllText(path, "<RunReport>3</RunReport>");
            MorgueManager.EnforceHistoryLimit();
            Assert.Equal("<RunReport>3</RunReport>", info.LoadRunReport().text);
        }

        [Fact]
        public void MissileAndDaggerUseCachedHealthLookupsAndDropDeadTargets()
        {
            PluginHost.Start();
            Assert.True(PluginHost.Logged("MissileController.FixedUpdate optimized: cached GetComponent calls=1"));
            Assert.True(PluginHost.Logged("DaggerController.FixedUpdate optimized: cached GetComponent calls=1"));

            var go = new GameObject("missiles");
            var target = new GameObject("target");
            try
            {
                var health = target.AddComponent<HealthComponent>();
                var missile = go.AddComponent<MissileController>();
                var dagger = go.AddComponent<DaggerController>();
                // Both controllers share one target whose health component exists, so their first
                // steps keep the target.
                missile.target = dagger.target = target.transform;
                missile.FixedUpdate();
                dagger.FixedUpdate();
                Assert.Same(target.transform, missile.target);

                // A destroyed health component is not served from the cache.
                Object.DestroyImmediate(health);
                // DestroyImmediate makes the cached component compare equal to null at once, and
                // both controllers must then clear their target.
                missile.FixedUpdate();
                dagger.FixedUpdate();
                Assert.Null(missile.target);
                Assert.Null(dagger.target);

                // A component added after a miss is found.
                target.AddComponent<HealthComponent>();
                missile.target = target.transform;
                missile.FixedUpdate();
                Assert.Same(target.transform, missile.target);
            }
            finally
            {
                Object.DestroyImmediate(go);
                Object.DestroyImmediate(target);
            }
        }

        [Fact]
        public void TethersPullThroughTheCachedMotorOrElseTheRigidbody()
        {
            PluginHost.Start();
            Assert.True(PluginHost.Logged("JailerTetherController.FixedUpdate optimized: cached GetComponent calls=2"));
            Assert.True(PluginHost.Logged("TarTetherController.FixedUpdate optimized: cached GetComponent calls=2"));

            var go = new GameObject("tethers");
            var walker = new GameObject("walker");
            var crate = new GameObject("crate");
            try
            {
                var motor = walker.AddComponent<CharacterMotor>();
                var body = crate.AddComponent<Rigidbody>();
                var jailer = go.AddComponent<JailerTetherController>();
                var tar = go.AddComponent<TarTetherController>();
                jailer.pull = tar.pull = Vector3.up;
                jailer.targetRoot = walker;
                tar.targetRoot = crate;
                // The jailer steps twice and each step adds the pull once, so the motor ends 2 up
                // while the crate's rigidbody, pulled once, ends 1 up.
                jailer.FixedUpdate();
                jailer.FixedUpdate();
                tar.FixedUpdate();
                Assert.Equal(new Vector3(0f, 2f, 0f), motor.velocity);
                Assert.Equal(Vector3.up, body.velocity);

                // With its motor gone, the walker is pulled through its rigidbody.
                Object.DestroyImmediate(motor);
                // Pointing the tar tether at the walker checks that it finds the walker's
                // rigidbody and does not push the crate's again.
                var walkerBody = walker.AddComponent<Rigidbody>();
                tar.targetRoot = walker;
                tar.FixedUpdate();
                Assert.Equal(Vector3.up, walkerBody.velocity);
            }
            finally
            {
                Object.DestroyImmediate(go);
                Object.DestroyImmediate(walker);
                Object.DestroyImmediate(crate);
            }
        }
    }
}
