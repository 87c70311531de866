// Stand-in for the host API: the host example and the tests build models through its internal members.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("RevitHost")]
[assembly: InternalsVisibleTo("Foundation.Tests")]
[assembly: InternalsVisibleTo("MEPStraighten.Tests")]
[assembly: InternalsVisibleTo("SystemFixer.Tests")]
[assembly: InternalsVisibleTo("SysMapper.Tests")]
[assembly: InternalsVisibleTo("GridIntersectionPlugin.Tests")]
[assembly: InternalsVisibleTo("Views3D.Tests")]
[assembly: InternalsVisibleTo("MEPRegionMarker.Tests")]
[assembly: InternalsVisibleTo("ReportConvertPluginPro.Tests")]
[assembly: InternalsVisibleTo("DuctSectionConverter.Tests")]
[assembly: InternalsVisibleTo("RevitSectionBoxShare.Tests")]
