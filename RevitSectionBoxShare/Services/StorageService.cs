/*
 * Stores SectionBoxFile objects as XML using one shared XmlSerializer. The default location is a
 * RevitSectionBoxShare folder under the user's ApplicationData. GetDefaultSavePath and
 * GetSavedFiles work on that folder. Load and Save take any path.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using RevitSectionBoxShare.Model;

namespace RevitSectionBoxShare.Services
{
    public static class StorageService
    {
        public static readonly string AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RevitSectionBoxShare");

        /// <summary>
        /// Built once and reused by Load and Save, because constructing an XmlSerializer is costly.
        /// </summary>
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(SectionBoxFile));

        /// <summary>
        /// 获取保存目录，如果不存在则创建
        /// </summary>
        public static string GetDefaultSavePath()
        {
            Directory.CreateDirectory(AppDataFolder);
            // The timestamp has one-second resolution, so two calls within the same second return
            // the same path.
            return Path.Combine(AppDataFolder,
                $"剖面框_{DateTime.Now:yyyyMMdd_HHmmss}.xml");
        }

        /// <summary>
        /// 获取保存目录中所有 XML 文件
        /// </summary>
        public static string[] GetSavedFiles()
        {
            // A missing folder yields an empty array rather than an exception.
            if (!Directory.Exists(AppDataFolder))
                return new string[0];
            return Directory.GetFiles(AppDataFolder, "*.xml");
        }

        /// <summary>
        /// 从 XML 文件读取剖面框集合
        /// </summary>
        public static SectionBoxFile Load(string filePath)
        {
            using (var reader = new StreamReader(filePath))
            {
                return (SectionBoxFile)Serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// 保存剖面框集合到 XML 文件
        /// </summary>
        public static void Save(string filePath, SectionBoxFile data)
        {
            string dir = Path.GetDirectoryName(filePath);
            // A bare file name gives an empty directory, so no folder is created and the path
            // resolves against the current directory.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Overwrites the caller's object, so the saved time is always the moment of writing.
            data.CreatedAt = DateTime.Now;
            using (var writer = new StreamWriter(filePath))
            {
                Serializer.Serialize(writer, data);
            }
        }
    }
}
