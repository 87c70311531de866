/*
 * Repairs the MEP system of a pipe or duct by joining a short stub of the same type to one of its
 * open connectors, setting the stub's system type to the target and deleting the stub again.
 * Elements with an open connector go straight to FixEndpoint. Fully connected ones go through
 * FixMiddle, which cuts them open, runs FixEndpoint on two pieces, then stretches one piece back
 * over the original path. Each step uses its own transaction, and every outcome comes back as a
 * status string.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace SysMapper
{
    public static class SmFixerCore
    {
        /// <summary>
        /// Only the first unconnected connector is tried. An element with no connectors fails, and
        /// one whose connectors are all joined needs FixMiddle to open an end first.
        /// </summary>
        public static string FixOneElement(Document doc, Element bad, SmSysInfo targetSys)
        {
            var connectors = SmMEPHelper.GetConnectors(bad);
            if (connectors.Count == 0) return "失败 — 无接头";

            var badFree = connectors.FirstOrDefault(c => !c.IsConnected);
            if (badFree != null)
                return FixEndpoint(doc, bad, badFree, targetSys);

            return FixMiddle(doc, bad, targetSys);
        }

        /// <summary>
        /// The stub is created and committed first, then re-read by id in a second transaction that
        /// sets its system type, regenerates, reads the names back and deletes it. Success means
        /// the bad element's system name is now non-null and differs from the name it had before.
        /// </summary>
        public static string FixEndpoint(Document doc, Element bad, Connector badFree, SmSysInfo targetSys)
        {
            XYZ badDir;
            try { badDir = badFree.CoordinateSystem.BasisZ; }
            catch { return "失败 — 无法获取接头方向"; }
            var typeId = bad.GetTypeId();
            if (typeId == ElementId.InvalidElementId) return "失败 — TypeId 无效";

            var levelId = SmMEPHelper.GetLevelId(bad, doc);
            if (levelId == ElementId.InvalidElementId) return "失败 — LevelId 无效";

            // Lengths are in feet: 0.5 / 0.3048 ≈ 1.64 ft, which gives a 500 mm stub.
            const double shortLen = 0.5 / 0.3048;
            XYZ shortEnd = badFree.Origin + badDir * shortLen;

            ElementId shortId = ElementId.InvalidElementId;
            string shortBefore = null;
            Transaction tx1 = null;
            try
            {
                tx1 = new Transaction(doc, "SysMapper-创短管");
                tx1.Start();
                Element shortElem;
                // This Create overload starts the stub at badFree and connects it there. Any
                // element that is not a Pipe is built as a Duct.
                if (bad is Pipe)
                    shortElem = Pipe.Create(doc, typeId, levelId, badFree, shortEnd);
                else
                    shortElem = Duct.Create(doc, typeId, levelId, badFree, shortEnd);
                shortId = shortElem.Id;
                shortBefore = SmMEPHelper.GetMEPSystem(shortElem)?.Name ?? "(null)";
                tx1.Commit();
            }
            catch (Exception ex)
            {
                try { tx1?.RollBack(); } catch { }
                return "失败 — Tx1: " + ex.Message;
            }
            finally { tx1?.Dispose(); }

            Transaction tx2 = null;
            try
            {
                tx2 = new Transaction(doc, "SysMapper-切换");
                tx2.Start();

                Element shortRe = doc.GetElement(shortId);
                if (shortRe == null) return "失败 — 短管已消失";

                var badBefore = SmMEPHelper.GetMEPSystem(bad)?.Name ?? "(null)";
                var p = SmMEPHelper.FindSysTypeParam(shortRe);
                // A missing parameter or a failed Set is not reported; the result depends only on
                // the names read after Regenerate.
                if (p != null) { try { p.Set(targetSys.Id); } catch { } }

                doc.Regenerate();

                var shortAfter = SmMEPHelper.GetMEPSystem(shortRe)?.Name ?? "(null)";
                var badAfter = SmMEPHelper.GetMEPSystem(bad)?.Name ?? "(null)";

                // Because the stub is deleted in the same transaction, it never stays in the model
                // after the commit.
                doc.Delete(shortId);
                tx2.Commit();

                if (badAfter != "(null)" && badAfter != badBefore)
                    return $"成功 ✅ 末端 (灰管: {badBefore} → {badAfter})";
                return $"未生效 末端 (短管: {shortBefore} → {shortAfter}, 灰管: {badBefore} → {badAfter})";
            }
            catch (Exception ex)
            {
                try { tx2?.RollBack(); } catch { }
                return "失败 — Tx2: " + ex.Message;
            }
            finally { tx2?.Dispose(); }
        }

        /// <summary>
        /// Breaks the curve twice in one transaction and deletes the piece that still carries the
        /// first cut's id, so the original element (A) and the second cut (C) can be repaired
        /// through their open ends. A last transaction deletes C, puts A back on the original curve
        /// and reconnects A where C was joined.
        /// </summary>
        public static string FixMiddle(Document doc, Element bad, SmSysInfo targetSys)
        {
            var lc = bad.Location as LocationCurve;
            var curve = lc?.Curve;
            if (curve == null) return "失败 — 无法获取位置曲线";

            var origStart = curve.GetEndPoint(0);
            var origEnd = curve.GetEndPoint(1);

            var pipeId = bad.Id;
            var typeId = bad.GetTypeId();
            var levelId = SmMEPHelper.GetLevelId(bad, doc);
            bool isPipe = bad is Pipe;

            // Converts feet to millimetres: 3.28 ft is 1000 mm and is cut near 200 mm and 800 mm,
            // while 0.9 ft is about 274 mm and is refused.
            double lenMm = curve.Length * 304.8;
            if (lenMm < 300) return $"失败 - 极短管({lenMm:F0}mm)跳过打断修复";

            XYZ at20 = curve.Evaluate(0.2, true);
            XYZ at80 = curve.Evaluate(0.8, true);
            XYZ p20 = curve.Project(at20).XYZPoint;
            XYZ p80 = curve.Project(at80).XYZPoint;

            Transaction tx = null;
            ElementId cId;
            try
            {
                tx = new Transaction(doc, "SysMapper-打断");
                tx.Start();
                ElementId firstCutId = isPipe
                    ? PlumbingUtils.BreakCurve(doc, pipeId, p20)
                    : MechanicalUtils.BreakCurve(doc, pipeId, p20);
                var firstCutElem = doc.GetElement(firstCutId);
                var firstCutCurve = (firstCutElem?.Location as LocationCurve)?.Curve;
                // The point is projected onto the new part because that part is the one broken
                // next. The precomputed 80 % point is the fallback when the new part's curve
                // cannot be read.
                XYZ cutPt2 = firstCutCurve?.Project(at80)?.XYZPoint ?? p80;
                ElementId secondCutId = isPipe
                    ? PlumbingUtils.BreakCurve(doc, firstCutId, cutPt2)
                    : MechanicalUtils.BreakCurve(doc, firstCutId, cutPt2);
                doc.Delete(firstCutId);
                cId = secondCutId;
                tx.Commit();
            }
            catch (Exception ex)
            {
                try { tx?.RollBack(); } catch { }
                return "失败 — 打断: " + ex.Message;
            }
            finally { tx?.Dispose(); }

            var aElem = doc.GetElement(pipeId);
            if (aElem == null) return "失败 — 打断后找不到A段";
            var aCs = SmMEPHelper.GetConnectors(aElem);
            Connector aFree = aCs.FirstOrDefault(c => !c.IsConnected);
            if (aFree == null) return "失败 — A段无空闲接头";
            // FixEndpoint starts its own transactions, so it can only run after the break
            // transaction is closed. Its result text is kept whatever it says.
            string resultA = FixEndpoint(doc, aElem, aFree, targetSys);

            var cElem = doc.GetElement(cId);
            if (cElem == null) return $"A已修复({resultA}), 找不到C段";
            var cCs = SmMEPHelper.GetConnectors(cElem);
            Connector cFree = cCs.FirstOrDefault(c => !c.IsConnected);
            if (cFree == null) return $"A已修复({resultA}), C段无空闲接头";
            string resultC = FixEndpoint(doc, cElem, cFree, targetSys);

            string restoreNote;
            Transaction txR = null;
            try
            {
                txR = new Transaction(doc, "SysMapper-还原");
                txR.Start();
                Element aRe = doc.GetElement(pipeId);
                Element cRe = doc.GetElement(cId);
                if (aRe == null || cRe == null)
                    throw new Exception("还原前找不到A或C段");
                string refs = Pt(origStart) + Pt(origEnd);
                Curve curA = (aRe.Location as LocationCurve).Curve;
                string preA = Pt(curA.GetEndPoint(0)) + Pt(curA.GetEndPoint(1));
                // The joint C holds at the original end is handed back to A after the stretch.
                Connector joinedAtEnd = SmMEPHelper.GetConnectors(cRe)
                    .Where(c => c.Origin.IsAlmostEqualTo(origStart) || c.Origin.IsAlmostEqualTo(origEnd))
                    .SelectMany(c => c.AllRefs.Cast<Connector>())
                    .FirstOrDefault(r => r.Owner.Id != cId && r.ConnectorType != ConnectorType.Logical);
                // joinedAtEnd must be captured before this line, because deleting C drops all of
                // its connections.
                doc.Delete(cId);
                // A line is rebuilt between the recorded endpoints; other curve types reuse the
                // curve read before the break.
                Curve newCurve = curve is Line
                    ? Line.CreateBound(origStart, origEnd)
                    : curve;
                (aRe.Location as LocationCurve).Curve = newCurve;
                // A's connector is matched by position to the saved joint. If none matches, or
                // nothing was joined there, that end of A stays unconnected.
                if (joinedAtEnd != null)
                    SmMEPHelper.GetConnectors(aRe).FirstOrDefault(c => c.Origin.IsAlmostEqualTo(joinedAtEnd.Origin))?.ConnectTo(joinedAtEnd);
                doc.Regenerate();
                Curve curR = (aRe.Location as LocationCurve).Curve;
                string postA = Pt(curR.GetEndPoint(0)) + Pt(curR.GetEndPoint(1));
                txR.Commit();
                restoreNote = $"已还原(A:{preA}->{postA},记录:{refs})";
            }
            catch (Exception ex)
            {
                // Only this transaction is undone; the A and C repairs committed earlier remain.
                try { txR?.RollBack(); } catch { }
                restoreNote = $"还原失败: {ex.Message}";
            }
            finally { try { txR?.Dispose(); } catch { } }

            return $"打断->两段修复+{restoreNote} (A={pipeId.IntegerValue}:{resultA}, C已删:{resultC})";
        }

        /// <summary>
        /// Prints points in whole millimetres, e.g. X = 1 ft prints as 305.
        /// </summary>
        private static string Pt(XYZ p)
            => $"({p.X * 304.8:F0},{p.Y * 304.8:F0},{p.Z * 304.8:F0})";
    }
}
