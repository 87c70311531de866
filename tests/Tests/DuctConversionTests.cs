/*
 * Tests the duct section converter: the equal-area search over stored standard sizes, the
 * other-side calculation, saving and loading the size list, and the command's selection check.
 * xUnit builds a new instance for each test, so each test gets its own empty app-data folder,
 * which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using DuctSectionConverter.Services;
using Xunit;

namespace DuctSectionConverter.Tests
{
    public class DuctConversionTests : IDisposable
    {
        private readonly string _appData;

        public DuctConversionTests()
        {
            // %APPDATA% (Windows) and XDG_CONFIG_HOME (Mono) point to an empty folder of this test.
            _appData = Path.Combine(Path.GetTempPath(), "duct-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_appData);
            Environment.SetEnvironmentVariable("APPDATA", _appData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
        }

        /// <summary>
        /// The recursive delete also removes the sizes.txt that SavedSizes_ComeBackFromLoadSizes
        /// writes.
        /// </summary>
        public void Dispose() => Directory.Delete(_appData, true);

        [Fact]
        public void DefaultSizes_500x400_Gives630x320AmongFirst_AllWithinTolerance()
        {
            // Confirms the redirected folder is in effect before LoadSizes reads from it;
            // otherwise the test would load whatever size list the real user has saved.
            Assert.StartsWith(_appData, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            var sizes = StorageService.LoadSizes();

            var results = DuctConversionService.FindConversions(500, 400, sizes).ToList();

            Assert.Contains(results.Take(5), r => r.Width == 630 && r.Height == 320);
            Assert.DoesNotContain(results, r => r.Width == 500 && r.Height == 400);
            Assert.All(results, r =>
            {
                Assert.Contains(r.Width, sizes);
                Assert.Contains(r.Height, sizes);
                // The target area is 500 × 400 = 200000 mm²; for example 630 × 320 = 201600 gives
                // a relative difference of 1600 / 200000 = 0.008.
                Assert.InRange(Math.Abs(r.Width * (double)r.Height - 200000) / 200000, 0, DuctConversionService.AreaTolerance);
            });
            // Nearest area first.
            var diffs = results.Select(r => Math.Abs(r.Width * (double)r.Height - 200000)).ToList();
            Assert.Equal(diffs.OrderBy(d => d), diffs);
        }

        [Fact]
        public void CalcOtherSide_EqualAreaRounded_NoResultForNonPositiveSide()
        {
            Assert.Equal(317, DuctConversionService.CalcOtherSide(200000, 630));   // 317.46
            // 200000 / 500 is exactly 400, so no rounding takes place here.
            Assert.Equal(400, DuctConversionService.CalcOtherSide(200000, 500));
            Assert.True(DuctConversionService.CalcOtherSide(200000, 0) <= 0);
            Assert.True(DuctConversionService.CalcOtherSide(200000, -250) <= 0);
        }

        [Fact]
        public void SavedSizes_ComeBackFromLoadSizes()
        {
            // The folder is empty, so LoadSizes falls back to DefaultSizes.
            Assert.Equal(StorageService.DefaultSizes, StorageService.LoadSizes());

            StorageService.SaveSizes(new[] { 150, 300, 450, 600 });

            Assert.Equal(new[] { 150, 300, 450, 600 }, StorageService.LoadSizes());
            Assert.True(File.Exists(Path.Combine(_appData, "DuctSectionConverter", "sizes.txt")));
            var results = DuctConversionService.FindConversions(300, 300, StorageService.LoadSizes()).ToList();
            // 300 × 300 = 90000 and 600 × 150 = 90000, an exact area match within the saved list.
            Assert.Contains(results, r => r.Width == 600 && r.Height == 150);
        }
    
        [Fact]
        public void Command_TakesOnlyASingleSelectedRectangularDuct()
        {
            var m = new RevitHost.Model();
            var rect = m.Duct(new XYZ(0, 0, 0), new XYZ(10, 0, 0), null, 500, 400);
            var round = m.Duct(new XYZ(0, 5, 0), new XYZ(10, 5, 0), null, 300, round: true);
            m.Ready();
            // GetSelectedRectangularDuct is private and static, so it is found and invoked by
            // reflection with a null target.
            var pick = typeof(DuctConvert).GetMethod("GetSelectedRectangularDuct", BindingFlags.NonPublic | BindingFlags.Static);
            Duct Selected(params Element[] sel)
            {
                m.UIDoc.Selection.SetElementIds(sel.Select(e => e.Id).ToList());
                return (Duct)pick.Invoke(null, new object[] { m.UIDoc });
            }

            // Only a selection of exactly one rectangular duct returns that duct; a round duct,
            // two ducts or an empty selection each give null.
            Assert.Same(rect, Selected(rect));
            Assert.Null(Selected(round));
            Assert.Null(Selected(rect, round));
            Assert.Null(Selected());
        }
    }
}
