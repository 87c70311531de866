/*
 * Implements a Revit command that opens a modeless window and builds or updates a 3D view whose
 * section box is a rectangle drawn in plan at any angle. A SectionBoxRequest carries two points P1
 * and P2, an optional width point P3 and millimetre inputs. When the handler's ExternalEvent is
 * raised, Execute runs in Revit's API context. It converts millimetres to feet (304.8 mm per
 * foot), derives a local frame from P1→P2 and sets the box inside a transaction. Outcomes return
 * only as text through Callback. AppConfig keeps default inputs as key=value lines in a file next
 * to the log.
 */
using System;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;

namespace Arbitrary3D
{
    #region External Command
    [Transaction( TransactionMode.Manual )]
    [Regeneration( RegenerationOption.Manual )]
    public class MakeArbitrary3D : IExternalCommand
    {
        public Result Execute( ExternalCommandData commandData,
            ref string message, ElementSet elements )
        {
            // Reuses the window exposed by MainWindow.Instance when it is non-null; otherwise a
            // new one is built with the UIApplication, so repeated runs bring that window forward.
            var win = MainWindow.Instance;
            if ( win == null )
            {
                win = new MainWindow( commandData.Application );
            }

            // Show is modeless, so Execute returns Succeeded at once while the window stays open.
            win.Show();
            win.Activate();

            return Result.Succeeded;
        }
    }
    #endregion

    #region Config
    /// <summary>
    /// Holds default inputs as raw strings in millimetres. Nothing is parsed here, so text that is
    /// not a number is stored and saved unchanged.
    /// </summary>
    public class AppConfig
    {
        private static readonly string ConfigPath;

        static AppConfig()
        {
            ConfigPath = System.IO.Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData ),
                "Arbitrary3D", "config.txt" );
            try { System.IO.Directory.CreateDirectory(
                System.IO.Path.GetDirectoryName( ConfigPath ) ); }
            catch { }
        }

        public string TopHeightMm    = "4000";
        public string BottomOffsetMm = "0";
        public string DefaultWidthMm = "2000";
        /// <summary>
        /// "无" is the same sentinel Execute checks, meaning create a new view instead of updating a
        /// named one.
        /// </summary>
        public string BoundViewName  = "无";

        /// <summary>
        /// Starts from the field defaults and overrides only the keys it finds; a missing file or
        /// any read error leaves the defaults in place.
        /// </summary>
        public static AppConfig Load()
        {
            AppConfig c = new AppConfig();
            try
            {
                if ( System.IO.File.Exists( ConfigPath ) )
                {
                    string[] lines = System.IO.File.ReadAllLines( ConfigPath );
                    foreach ( string line in lines )
                    {
                        int idx = line.IndexOf( '=' );
                        // Skips lines with no '=' or starting with one. The value is everything
                        // after the first '=', so it may itself contain '='.
                        if ( idx <= 0 ) continue;
                        string key = line.Substring( 0, idx ).Trim();
                        string val = line.Substring( idx + 1 ).Trim();
                        // Unknown keys are ignored, and a repeated key keeps its last value.
                        switch ( key )
                        {
                            case "TopHeightMm":    c.TopHeightMm = val; break;
                            case "BottomOffsetMm": c.BottomOffsetMm = val; break;
                            case "DefaultWidthMm": c.DefaultWidthMm = val; break;
                            case "BoundViewName":  c.BoundViewName = val; break;
                        }
                    }
                }
            }
            catch { }
            return c;
        }

        /// <summary>
        /// Rewrites the whole file in the key=value format Load reads; a failure is silently
        /// ignored.
        /// </summary>
        public void Save()
        {
            try
            {
                System.IO.File.WriteAllText( ConfigPath,
                    "TopHeightMm=" + this.TopHeightMm + "\n" +
                    "BottomOffsetMm=" + this.BottomOffsetMm + "\n" +
                    "DefaultWidthMm=" + this.DefaultWidthMm + "\n" +
                    "BoundViewName=" + this.BoundViewName + "\n" );
            }
            catch { }
        }
    }
    #endregion

    #region Shared Request & Handler

    /// <summary>
    /// Points are in Revit internal feet; the other lengths are in millimetres. A null P3 means
    /// WidthMm is used instead of a picked width point.
    /// </summary>
    public class SectionBoxRequest
    {
        public XYZ P1;
        public XYZ P2;
        public XYZ P3;
        public double TopMm;
        public double BottomMm;
        public double WidthMm;
        public string BoundViewName;
    }

    /// <summary>
    /// The constructor registers the handler via ExternalEvent.Create, so it must run in a valid
    /// Revit API context. Request and Callback are read when the event fires. Every path after the
    /// null-request check reports through Callback exactly once.
    /// </summary>
    public class SectionBoxHandler : IExternalEventHandler
    {
        public SectionBoxRequest Request { get; set; }
        public Action<object> Callback { get; set; }
        public ExternalEvent ExternalEvent { get; private set; }

        public SectionBoxHandler()
        {
            ExternalEvent = ExternalEvent.Create( this );
        }

        public void Execute( UIApplication app )
        {
            // A null request makes the event a no-op with no callback.
            if ( this.Request == null ) return;

            UIDocument uidoc = app.ActiveUIDocument;
            // With no open document the try below reports the failure through the callback.
            Document doc = uidoc?.Document;
            View view = uidoc?.ActiveView;

            try
            {
                Logger.Log( "=== ExternalEvent.Execute ===" );

                // 斜边
                double hyp = this.Request.P1.DistanceTo( this.Request.P2 );
                Logger.Log( "斜边长: " + hyp.ToString( "F4" ) + " ft = " + ( hyp * 304.8 ).ToString( "F1" ) + " mm" );
                // Rejects coincident points before any division by their distance.
                if ( hyp < 1e-6 )
                {
                    this.Callback( "两点距离过近" );
                    return;
                }

                // ---- 宽度 ----
                double widthSigned;
                if ( this.Request.P3 != null )
                {
                    // perp is P1→P2 in plan turned 90° clockwise. For example, P1→P2 along +Y
                    // gives perp = (1, 0), so a P3 to the right of the line yields a positive
                    // width.
                    XYZ edgeDir = new XYZ( this.Request.P2.X - this.Request.P1.X,
                        this.Request.P2.Y - this.Request.P1.Y, 0 );
                    XYZ dir = edgeDir / edgeDir.GetLength();
                    XYZ perp = new XYZ( dir.Y, -dir.X, 0 );

                    double signedDist = SignedDistanceToLine(
                        this.Request.P3, this.Request.P1, this.Request.P2, perp );
                    // Converts the signed distance from feet to millimetres.
                    widthSigned = signedDist * 304.8;
                    Logger.Log( "宽度(P3点击): signedDist=" + signedDist.ToString( "F4" ) + " ft = " + widthSigned.ToString( "F1" ) + " mm" );
                }
                else
                {
                    // Without P3, the default width is negated, so the box extends to the left of
                    // P1→P2.
                    widthSigned = -this.Request.WidthMm;
                    Logger.Log( "宽度(右键默认): raw=" + this.Request.WidthMm + "mm → flipped=" + widthSigned.ToString( "F1" ) + " mm" );
                }

                // A picked P3 within 1 mm of the line falls back to the default width, also on the
                // left. If that default is itself under 1 mm, the request is refused just below.
                if ( Math.Abs( widthSigned ) < 1 ) widthSigned = -this.Request.WidthMm;

                if ( Math.Abs( widthSigned ) < 1 )
                {
                    this.Callback( "宽度为零" );
                    return;
                }

                string sign = widthSigned >= 0 ? "正" : "负";
                Logger.Log( "最终宽度: " + widthSigned.ToString( "F1" ) + " mm (符号" + sign + ")" );

                // For example, widthSigned = -2000 mm gives uValSigned ≈ -6.5617 ft and uVal ≈
                // 6.5617 ft.
                double uValSigned = widthSigned / 304.8;
                double uVal = Math.Abs( uValSigned );

                // ---- 标高 ----
                Level activeLevel = (view as ViewPlan)?.GenLevel;
                // Z is taken from the first zoom corner of the view's open UI view. It falls back
                // to the plan's generating level, then to 0 when neither exists.
                UIView uiView = uidoc.GetOpenUIViews().FirstOrDefault( v => v.ViewId == view.Id );
                double viewZ = uiView?.GetZoomCorners()?.FirstOrDefault()?.Z
                               ?? activeLevel?.Elevation ?? 0;
                Logger.Log( "标高: name=\"" + activeLevel?.Name +
                    "\" GenLevel=" + activeLevel?.Elevation.ToString( "F4" ) + "ft" +
                    " 视图实际Z=" + viewZ.ToString( "F4" ) + "ft = " + ( viewZ * 304.8 ).ToString( "F1" ) + "mm" );
                Logger.Log( "用户输入: TopMm=" + this.Request.TopMm + " BottomMm=" + this.Request.BottomMm );

                // Top and bottom are offsets from that Z. For example, viewZ 0, BottomMm 0 and
                // TopMm 4000 give totalH ≈ 13.1234 ft.
                double bottomZ = viewZ + this.Request.BottomMm / 304.8;
                double topZ = viewZ + this.Request.TopMm / 304.8;
                double totalH = topZ - bottomZ;
                Logger.Log( "Z计算: bottomZ=" + bottomZ.ToString( "F4" ) + "ft=" + ( bottomZ * 304.8 ).ToString( "F1" ) + "mm " +
                    "topZ=" + topZ.ToString( "F4" ) + "ft=" + ( topZ * 304.8 ).ToString( "F1" ) + "mm " +
                    "totalH=" + totalH.ToString( "F4" ) + "ft=" + ( totalH * 304.8 ).ToString( "F1" ) + "mm" );
                // A top at or below the bottom does not fail: the height becomes 4000 mm while
                // bottomZ is kept.
                if ( totalH <= 0 )
                {
                    totalH = 4000.0 / 304.8;
                    Logger.Log( "totalH<=0, fallback 4000mm" );
                }

                // ---- 方向 ----
                XYZ d = new XYZ( this.Request.P2.X - this.Request.P1.X,
                    this.Request.P2.Y - this.Request.P1.Y, 0 );
                double len = d.GetLength();
                // P1 and P2 can pass the 3D distance check yet coincide in plan, such as points
                // differing only in Z; this case is caught here.
                if ( len < 1e-6 )
                {
                    this.Callback( "方向计算失败" );
                    return;
                }

                XYZ yDir = d / len;
                // With BasisX as yDir turned clockwise, BasisX × BasisY = +Z, so the frame with
                // BasisZ up is right-handed.
                XYZ xDir = new XYZ( yDir.Y, -yDir.X, 0 );  // PerpFwd, 右手系

                // ---- 诊断: 验证方向和符号 ----
                double det = yDir.X * xDir.Y - yDir.Y * xDir.X;
                Logger.Log( "方向: dirY=(" + yDir.X.ToString( "F4" )
                    + "," + yDir.Y.ToString( "F4" ) + ")"
                    + " perpX=(" + xDir.X.ToString( "F4" )
                    + "," + xDir.Y.ToString( "F4" ) + ")"
                    + " det=" + det.ToString( "F4" ) + " (需=+1)" );

                // ---- Origin: uV 负 → 从 P1 向 perpX 负方向偏移 ----
                double offX = uValSigned < 0 ? xDir.X * uValSigned : 0;
                double offY = uValSigned < 0 ? xDir.Y * uValSigned : 0;
                XYZ origin = new XYZ(
                    this.Request.P1.X + offX,
                    this.Request.P1.Y + offY,
                    bottomZ );

                Logger.Log( "Origin: (" + origin.X.ToString( "F4" ) + "," + origin.Y.ToString( "F4" ) + "," + origin.Z.ToString( "F4" ) + ") ft = (" +
                    ( origin.X * 304.8 ).ToString( "F1" ) + "," + ( origin.Y * 304.8 ).ToString( "F1" ) + "," + ( origin.Z * 304.8 ).ToString( "F1" ) + ") mm" );

                // ---- Transform ----
                Transform tf = Transform.Identity;
                tf.Origin = origin;
                tf.BasisX = xDir;   // uV 方向 (宽度)
                tf.BasisY = yDir;   // boundary 方向
                tf.BasisZ = XYZ.BasisZ;

                // Min and Max are in the local frame of tf, not in model coordinates.
                BoundingBoxXYZ bbox = new BoundingBoxXYZ();
                bbox.Transform = tf;
                bbox.Min = new XYZ( 0, 0, 0 );
                // Local box: width along BasisX, the P1→P2 length in plan along BasisY, and height
                // up from bottomZ.
                bbox.Max = new XYZ( uVal, len, totalH );
                Logger.Log( "BBox: Max=(" + uVal.ToString( "F4" ) + "," + len.ToString( "F4" ) + "," + totalH.ToString( "F4" ) + ")" +
                    " ft = (" + ( uVal * 304.8 ).ToString( "F0" ) + "," + ( len * 304.8 ).ToString( "F0" ) + "," + ( totalH * 304.8 ).ToString( "F0" ) + ") mm" );

                // ---- 创建/更新视图 ----
                string boundViewName = this.Request.BoundViewName;
                // A null, empty or "无" name creates a new view. Any other name must match an
                // existing 3D view exactly.
                bool createNew = string.IsNullOrEmpty( boundViewName ) || boundViewName == "无";

                View3D view3d;
                if ( createNew )
                {
                    // Takes the first 3D view family type found in the document.
                    ViewFamilyType vft = new FilteredElementCollector( doc )
                        .OfClass( typeof( ViewFamilyType ) )
                        .Cast<ViewFamilyType>()
                        .FirstOrDefault( x => x.ViewFamily == ViewFamily.ThreeDimensional );

                    using ( Transaction tx = new Transaction( doc, "创建任意三维" ) )
                    {
                        tx.Start();

                        view3d = View3D.CreateIsometric( doc, vft.Id );
                        string v3dBase = "任意三维";
                        int v3dIdx = 1;
                        // Picks the first free name: the bare base name, then the base with "
                        // (2)", " (3)" and so on. Only 3D view names are checked.
                        while ( NameExists( doc, v3dBase + ( v3dIdx > 1 ? " (" + v3dIdx + ")" : "" ) ) )
                            v3dIdx++;
                        view3d.Name = v3dIdx > 1 ? v3dBase + " (" + v3dIdx + ")" : v3dBase;

                        // The box is set in the same transaction that creates and names the view.
                        view3d.SetSectionBox( bbox );
                        tx.Commit();
                    }
                }
                else
                {
                    // Case-sensitive exact match against 3D views only; the collector's first
                    // match wins.
                    view3d = new FilteredElementCollector( doc )
                        .OfClass( typeof( View3D ) )
                        .Cast<View3D>()
                        .FirstOrDefault( v => v.Name == boundViewName );

                    if ( view3d == null )
                    {
                        this.Callback( "未找到视图「" + boundViewName + "」" );
                        return;
                    }

                    using ( Transaction tx = new Transaction( doc, "更新任意三维" ) )
                    {
                        tx.Start();
                        view3d.SetSectionBox( bbox );
                        tx.Commit();
                    }
                }

                // The view is activated only after the section box change has been committed.
                uidoc.ActiveView = view3d;
                uidoc.RefreshActiveView();

                // Reports the 3D P1–P2 distance and the absolute width, both rounded to whole
                // millimetres.
                string result = "视图「" + view3d.Name + "」" +
                    "| 斜边 " + ( hyp * 304.8 ).ToString( "F0" ) + "mm" +
                    " | 宽 " + Math.Abs( widthSigned ).ToString( "F0" ) + "mm";
                this.Callback( result );
            }
            catch ( Exception ex )
            {
                // Any exception thrown above ends as an error message through Callback instead of
                // escaping to Revit.
                this.Callback( "错误：" + ex.Message );
            }
        }

        public string GetName() { return "任意三维 — ExternalEvent"; }

        /// <summary>
        /// Projects p onto the infinite line through a and b, so u may fall outside 0..1. The
        /// distance to that foot point is signed by which side of perpDir p lies on, and a point on
        /// the line counts as +0. For example, a=(0,0,0), b=(0,1,0), p=(2,5,0) and perpDir=(1,0,0)
        /// give u=5, proj=(0,5,0) and a result of +2.
        /// </summary>
        private static double SignedDistanceToLine( XYZ p, XYZ a, XYZ b, XYZ perpDir )
        {
            XYZ ab = b - a;
            double u = ab.DotProduct( p - a ) / ab.DotProduct( ab );
            XYZ proj = a + ab * u;
            double d = p.DistanceTo( proj );
            double sign = ( ( p - proj ).DotProduct( perpDir ) )>= 0 ? 1.0 : -1.0;
            return d * sign;
        }

        /// <summary>
        /// Exact name test among 3D views only, so a non-3D view with the same name does not count.
        /// </summary>
        private static bool NameExists( Document doc, string name )
        {
            return new FilteredElementCollector( doc )
                .OfClass( typeof( View3D ) )
                .Cast<View3D>()
                .Any( v => v.Name == name );
        }
    }
    #endregion
}
