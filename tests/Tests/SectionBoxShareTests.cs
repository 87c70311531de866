/*
 * Tests that the section-box handler records a rotated box in one host model, that StorageService
 * saves and reloads it under a temporary settings folder, and that CreateViews and ApplyToView in
 * a second model give back the same box. Every request goes through Run, which wires a fresh
 * handler, raises its ExternalEvent and drives the host's idle loop so the callback fires.
 * AppDataFolder is the class fixture, so its environment variables are set before any test here
 * reaches StorageService. The other tests cover refusals and the numbering of taken view names.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using RevitHost;
using RevitSectionBoxShare;
using RevitSectionBoxShare.Model;
using RevitSectionBoxShare.Services;
using Xunit;

namespace RevitSectionBoxShare.Tests
{
    /// <summary>%APPDATA% (Windows) and XDG_CONFIG_HOME (Mono) point to a temp folder before StorageService reads it.</summary>
    public class AppDataFolder : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format is 32 hex digits with no dashes, so each fixture instance gets its
        /// own folder under the temp directory.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sbs-" + Guid.NewGuid().ToString("N"));
        public AppDataFolder()
        {
            Directory.CreateDirectory(Path);
            // Both variables are set so the settings path resolves under this folder on Windows
            // and on Mono alike.
            Environment.SetEnvironmentVariable("APPDATA", Path);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path);
        }
        /// <summary>
        /// The recursive delete also removes any files the tests saved into the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(Path, true);
    }

    /// <summary>
    /// With IClassFixture, xUnit creates one AppDataFolder and passes it to every test in this
    /// class.
    /// </summary>
    public class SectionBoxShareTests : IClassFixture<AppDataFolder>
    {
        private readonly AppDataFolder _appData;
        public SectionBoxShareTests(AppDataFolder appData) { _appData = appData; }

        /// <summary>Runs one request through the handler's ExternalEvent as the host's idle loop does.</summary>
        private static SectionBoxResult Run(RevitHost.Model m, SectionBoxRequest request)
        {
            var handler = new SectionBoxHandler();
            SectionBoxResult result = null;
            // The callback only stores the result, so the NotNull check below fails if idling
            // never ran the handler.
            handler.Callback = r => result = r;
            handler.Request = request;
            // Raise only queues the event, and m.Idle then runs it as the host would, so Idle must
            // come after Raise.
            handler.ExternalEvent.Raise();
            m.Idle();
            Assert.NotNull(result);
            return result;
        }

        /// <summary>
        /// Returns null when no 3D view has the name and throws when two have it.
        /// </summary>
        private static View3D View(RevitHost.Model m, string name)
            => new FilteredElementCollector(m.Doc).OfClass(typeof(View3D)).Cast<View3D>().SingleOrDefault(v => v.Name == name);

        private static void AssertSameBox(BoundingBoxXYZ expected, BoundingBoxXYZ actual)
        {
            // Min and Max are local to the box's transform, so origin and all three bases are
            // compared too; a box turned in place would pass the corner check alone.
            Assert.True(expected.Min.IsAlmostEqualTo(actual.Min) && expected.Max.IsAlmostEqualTo(actual.Max), "min/max");
            Assert.True(expected.Transform.Origin.IsAlmostEqualTo(actual.Transform.Origin), "origin");
            Assert.True(expected.Transform.BasisX.IsAlmostEqualTo(actual.Transform.BasisX)
                && expected.Transform.BasisY.IsAlmostEqualTo(actual.Transform.BasisY)
                && expected.Transform.BasisZ.IsAlmostEqualTo(actual.Transform.BasisZ), "basis");
        }

        private static BoundingBoxXYZ RotatedBox()
        {
            // cos and sin of 30 degrees, about 0.866 and 0.5.
            double c = Math.Cos(Math.PI / 6), s = Math.Sin(Math.PI / 6);
            var t = Transform.CreateTranslation(new XYZ(10, 20, 3));
            // BasisX and BasisY are turned 30 degrees about Z while BasisZ stays as
            // CreateTranslation left it, with the origin at (10, 20, 3).
            t.BasisX = new XYZ(c, s, 0);
            t.BasisY = new XYZ(-s, c, 0);
            // In local coordinates the box spans 10 by 8 by 10 ft.
            return new BoundingBoxXYZ { Min = new XYZ(-5, -4, 0), Max = new XYZ(5, 4, 10), Transform = t };
        }

        [Fact]
        public void Record_SaveLoad_ThenCreateViewsAndApplyInAnotherModel_GiveTheSameBox()
        {
            var box = RotatedBox();
            var src = new RevitHost.Model("A");
            src.View3D("原视图", box, active: true);
            src.Ready();

            // Name and Note come from the request, while ViewName is taken from the active view,
            // as the tuple check below shows.
            var rec = Run(src, new SectionBoxRequest { Operation = RevitOperation.Record, Name = "机房", Note = "B1" });
            Assert.True(rec.Success, rec.Message);

            string path = StorageService.GetDefaultSavePath();
            // The path lying under the fixture folder shows StorageService read the overridden
            // variables.
            Assert.StartsWith(_appData.Path, path);
            StorageService.Save(path, new SectionBoxFile { SectionBoxes = { rec.Recorded } });
            Assert.Contains(path, StorageService.GetSavedFiles());
            var loaded = StorageService.Load(path).SectionBoxes.Single();
            Assert.Equal(("机房", "B1", "原视图"), (loaded.Name, loaded.Note, loaded.ViewName));

            var dst = new RevitHost.Model("B");
            // The target model's only 3D view is active and has no section box; ApplyToView later
            // acts on it.
            var existing = dst.View3D("现有三维", active: true);
            dst.Ready();

            // CreateViews names the new view after the record's Name, which is why the lookup
            // below uses that name.
            var created = Run(dst, new SectionBoxRequest { Operation = RevitOperation.CreateViews, Boxes = { loaded } });
            Assert.True(created.Success, created.Message);
            var view = View(dst, "机房");
            Assert.NotNull(view);
            Assert.True(view.IsSectionBoxActive);
            AssertSameBox(box, view.GetSectionBox());

            var applied = Run(dst, new SectionBoxRequest { Operation = RevitOperation.ApplyToView, Boxes = { loaded } });
            Assert.True(applied.Success, applied.Message);
            // ApplyToView both sets the box on the active view and turns it on.
            Assert.True(existing.IsSectionBoxActive);
            AssertSameBox(box, existing.GetSectionBox());
        }

        [Fact]
        public void Record_RefusesViewWithoutActiveSectionBox_AndANon3DView()
        {
            var m = new RevitHost.Model();
            m.View3D("无剖面框", active: true);
            m.Ready();

            // Refused because the active 3D view has no section box, so Recorded stays null.
            var r = Run(m, new SectionBoxRequest { Operation = RevitOperation.Record, Name = "x" });
            Assert.False(r.Success);
            Assert.Null(r.Recorded);
            Assert.Contains("当前三维视图未启用剖面框", r.Message);

            var m2 = new RevitHost.Model();
            // With a plan view active, ApplyToView is refused because it needs a 3D view.
            m2.Plan("1F", m2.Level("1F", 0), active: true);
            m2.Ready();
            var applied = Run(m2, new SectionBoxRequest { Operation = RevitOperation.ApplyToView, Boxes = { new SectionBoxData { Name = "x" } } });
            Assert.False(applied.Success);
            Assert.Contains("三维视图", applied.Message);
        }

        [Fact]
        public void CreateViews_TakenNameGetsTheNextFreeSuffix()
        {
            var m = new RevitHost.Model();
            m.View3D("机房", active: true);
            // Names with and without the first suffix are both taken before the request runs.
            m.View3D("机房 (2)");
            m.Ready();
            var data = new SectionBoxData { Name = "机房", MaxX = 1, MaxY = 1, MaxZ = 1 };

            // The same record twice: the first view gets (3), the second (4), so names created
            // earlier in the same request count as taken.
            var r = Run(m, new SectionBoxRequest { Operation = RevitOperation.CreateViews, Boxes = { data, data } });

            Assert.True(r.Success, r.Message);
            Assert.NotNull(View(m, "机房 (3)"));
            Assert.NotNull(View(m, "机房 (4)"));
        }
    }
}
