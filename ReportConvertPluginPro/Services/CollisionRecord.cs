/*
 * Plain data holder for one pair of clashing components, each side with its own text, optional
 * element id, model and category, plus an index and a merged id.
 */
#nullable disable
using System;

namespace ReportConvertPluginPro.Services
{
    public class CollisionRecord
    {
        public int Index { get; set; }
        public string ComponentA { get; set; }
        public string ComponentB { get; set; }
        public int? ElementIdA { get; set; }
        public int? ElementIdB { get; set; }
        public string MergedId { get; set; }
        public string ModelA { get; set; }
        public string ModelB { get; set; }
        public string CategoryA { get; set; }
        public string CategoryB { get; set; }
    }
}
