using System;
using System.Collections.Generic;
using System.Linq;

namespace SystemFixer
{
    /// <summary>最近使用的系统类型：置顶排序与读写</summary>
    public static class SfRecentSystems
    {
        /// <summary>
        /// One system-type UniqueId per line, newest first, at most 10 lines (see Save).
        /// </summary>
        private static string _recentPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RevitTest", "sysfixer_recent.txt");

        public static List<SfSysInfo> OrderByRecent(List<SfSysInfo> all, List<string> recent)
        {
            var result = new List<SfSysInfo>();
            // Recent ids with no matching type in this model are skipped.
            foreach (string uid in recent)
            {
                var hit = all.FirstOrDefault(a => a.Uid == uid);
                if (hit != null) result.Add(hit);
            }
            foreach (var a in all)
                if (!result.Any(r => r.Uid == a.Uid)) result.Add(a);
            return result;
        }

        /// <summary>读最近使用的系统 UniqueId</summary>
        public static List<string> Load()
        {
            // No file yields an empty list; blank lines are dropped.
            if (!System.IO.File.Exists(_recentPath))
                return new List<string>();
            return System.IO.File.ReadAllLines(_recentPath)
                .Where(l => !string.IsNullOrEmpty(l)).ToList();
        }

        /// <summary>保存选中系统 UniqueId 到最近列表头部</summary>
        public static void Save(string uid, List<string> existing)
        {
            // Mutates the list passed in: the id moves to the front without duplicates and the
            // list is capped at 10.
            existing.Remove(uid);
            existing.Insert(0, uid);
            if (existing.Count > 10)
                existing.RemoveRange(10, existing.Count - 10);
            System.IO.Directory.CreateDirectory(
                System.IO.Path.GetDirectoryName(_recentPath));
            System.IO.File.WriteAllLines(_recentPath, existing);
        }
    }
}
