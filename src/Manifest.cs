/*
 * Maps manifest JSON onto Manifest and ProgramInfo through JavaScriptSerializer, whose lowercase
 * property names match the JSON keys. LoadLocal reads the copy Sync saved and returns null when it
 * is absent or unreadable, and Find looks up a program by id ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace PcroomRemoteManager
{
    // ================= manifest (JavaScriptSerializer) =================
    public class Manifest
    {
        public string version { get; set; }
        public List<ProgramInfo> programs { get; set; }

        public static Manifest Parse(string json)
        {
            return new JavaScriptSerializer().Deserialize<Manifest>(json);
        }

        /// <summary>sync가 저장한 로컬 manifest. 없거나 읽을 수 없으면 null.</summary>
        public static Manifest LoadLocal()
        {
            if (!File.Exists(Config.LocalManifestPath)) return null;
            try
            {
                return Parse(File.ReadAllText(Config.LocalManifestPath));
            }
            catch (Exception e)
            {
                Log.Error("로컬 manifest 읽기 실패: " + e.Message);
                return null;
            }
        }

        public ProgramInfo Find(string id)
        {
            if (programs == null) return null;
            // Returns the first match or null; for example "Moonlight" finds id "moonlight".
            return programs.Find(p => string.Equals(p.id, id, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ProgramInfo
    {
        public string id { get; set; }
        public string name { get; set; }
        public string version { get; set; }
        /// <summary>Config.DownloadsBase 아래 설치파일 이름.</summary>
        public string installer { get; set; }
        public string silent_args { get; set; }
        public string detect_path { get; set; }

        /// <summary>
        /// Path.Combine throws when installer is null; the path is under Config.InstallersDir, not
        /// the download URL.
        /// </summary>
        public string InstallerPath { get { return Path.Combine(Config.InstallersDir, installer); } }
    }
}
