using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace SystemFixer
{
    // 网络收集器：以框选元素为种子，沿已连接的连接器做 BFS，
    // 把相连的无系统风管/水管收成一个网络；管件/附件可穿透，有系统的管线只记入边界系统。
    public static class SfNetworkGrouper
    {
        // 可穿透类别：管件、管路附件、风管管件、风管附件
        private static bool IsTraversable(Element e)
        {
            Category c = e.Category;
            if (c == null) return false;
            var biC = (BuiltInCategory)c.Id.IntegerValue;
            return biC == BuiltInCategory.OST_PipeFitting
                || biC == BuiltInCategory.OST_PipeAccessory
                || biC == BuiltInCategory.OST_DuctFitting
                || biC == BuiltInCategory.OST_DuctAccessory;
        }

        // 按连接关系把种子生长成网络（只生长不收窄）；每个元素只属于一个网络
        public static List<SfNetwork> GroupNetworks(Document doc, List<Element> elements)
        {
            var networks = new List<SfNetwork>();
            // visited is shared across seeds, so a seed already reached from an earlier seed
            // starts no network of its own.
            var visited = new HashSet<ElementId>();

            foreach (Element seed in elements)
            {
                if (seed == null || visited.Contains(seed.Id)) continue;

                var net = new SfNetwork();
                var queue = new Queue<Element>();
                queue.Enqueue(seed);
                visited.Add(seed.Id);

                while (queue.Count > 0)
                {
                    Element el = queue.Dequeue();
                    // Fittings and accessories are walked through but not collected.
                    if (el is Pipe || el is Duct)
                    {
                        net.Elements.Add(el);
                        AddBoundary(doc, net, el);
                    }

                    foreach (Connector conn in SfMEPHelper.GetConnectors(el))
                    {
                        if (!conn.IsConnected) continue;
                        foreach (Connector other in conn.AllRefs.Cast<Connector>())
                        {
                            Element owner = other.Owner;
                            if (owner == null || visited.Contains(owner.Id)) continue;
                            if (owner is Pipe || owner is Duct)
                            {
                                // A run that has a system ends the growth there; its system is
                                // what the network touches.
                                if (SfMEPHelper.GetMEPSystem(owner) != null)
                                {
                                    AddBoundary(doc, net, owner);
                                    continue;
                                }
                                visited.Add(owner.Id);
                                queue.Enqueue(owner);
                            }
                            else if (IsTraversable(owner))
                            {
                                visited.Add(owner.Id);
                                queue.Enqueue(owner);
                            }
                        }
                    }
                }

                if (net.Elements.Count > 0) networks.Add(net);
            }
            return networks;
        }

        // 记下该管线所在系统的系统类型（Id → 名称）
        private static void AddBoundary(Document doc, SfNetwork net, Element e)
        {
            MEPSystem sys = SfMEPHelper.GetMEPSystem(e);
            if (sys == null) return;
            ElementId typeId = sys.GetTypeId();
            if (typeId == ElementId.InvalidElementId || net.BoundarySystems.ContainsKey(typeId)) return;
            net.BoundarySystems[typeId] = doc.GetElement(typeId)?.Name ?? sys.Name;
        }
    }
}
