/*
 * Scans the scene folder for JSON files, turns each visible one into a display record, sorts the
 * records by title and reports a status text. PagedCatalogState keeps those records together with
 * a filtered index list and a current page. SetItems replaces the records and rebuilds the filter.
 * SetQuery, StepPage and FirstPage change the query or the page. Every path that changes the
 * records, the query or the page ends in ClampPage, so Page stays within the pages that the
 * current filter allows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MVR.FileManagement;

namespace Taltedex.UI
{
    internal sealed class CatalogItem
    {
        public string LoadPath;
        public string Title;
        public string Author;
        public string PackageName;
        public string Version;
        public string Badge;
        public string SizeLabel;
        public string ThumbnailPath;
        public string SearchKey;
    }

    internal sealed class PagedCatalogState
    {
        public readonly List<CatalogItem> Items = new List<CatalogItem>();
        /// <summary>
        /// Holds indices into Items, not copies, so it is only valid for the current Items;
        /// SetItems rebuilds it for that reason.
        /// </summary>
        public readonly List<int> Filtered = new List<int>();
        public readonly int ItemsPerPage;
        public string Query = string.Empty;
        public string Status = "not indexed";
        public int Page;
        public bool Built;

        public PagedCatalogState(int itemsPerPage)
        {
            // At least one item per page, so the division in TotalPages never divides by zero.
            ItemsPerPage = Math.Max(1, itemsPerPage);
        }

        public int TotalPages
        {
            get
            {
                // An empty result still counts as one page, so ClampPage's last page is 0 rather
                // than -1 and Page settles on 0.
                if (Filtered.Count == 0) return 1;
                // Ceiling division: 25 matches at 10 per page gives (25 + 9) / 10 = 3 pages.
                return (Filtered.Count + ItemsPerPage - 1) / ItemsPerPage;
            }
        }

        public int PageFirstIndex
        {
            get { return Page * ItemsPerPage; }
        }

        public int PageLastIndexExclusive
        {
            // Caps the range for a partial last page: with 25 matches and Page 2 the range is 20
            // up to 25.
            get { return Math.Min(Filtered.Count, PageFirstIndex + ItemsPerPage); }
        }

        public void SetItems(List<CatalogItem> items, string status)
        {
            Items.Clear();
            if (items != null) Items.AddRange(items);
            Built = true;
            Status = status ?? string.Empty;
            Refilter();
        }

        public void SetQuery(string query)
        {
            // Trimmed and lowercased like SearchKey, so the ordinal match below ignores invariant
            // case. An unchanged query returns early and keeps the current page.
            string next = (query ?? string.Empty).Trim().ToLowerInvariant();
            if (next == Query) return;

            Query = next;
            // A new query starts again at the first page, because the match count changes.
            Page = 0;
            Refilter();
        }

        public void Refilter()
        {
            Filtered.Clear();
            if (string.IsNullOrEmpty(Query))
            {
                for (int i = 0; i < Items.Count; i++) Filtered.Add(i);
            }
            else
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    CatalogItem item = Items[i];
                    // Items with a null key are listed when the query is empty but never match a
                    // non-empty query.
                    if (item != null && item.SearchKey != null && item.SearchKey.IndexOf(Query, StringComparison.Ordinal) >= 0)
                        Filtered.Add(i);
                }
            }
            // Fewer matches can leave Page past the new last page, so it is pulled back here.
            ClampPage();
        }

        public void StepPage(int step)
        {
            // Steps of any size are allowed; ClampPage stops at the first or last page instead of
            // wrapping around.
            Page += step;
            ClampPage();
        }

        public void FirstPage()
        {
            Page = 0;
            ClampPage();
        }

        private void ClampPage()
        {
            int last = TotalPages - 1;
            if (Page < 0) Page = 0;
            else if (Page > last) Page = last;
        }
    }

    internal static class SceneCatalogProvider
    {
        private const string SceneRoot = "Saves/scene";
        private const string SceneRegex = @".*\.json$";

        public static List<CatalogItem> BuildSceneCatalog(out string status)
        {
            List<FileEntry> found = new List<FileEntry>(512);
            try
            {
                // A failed scan returns an empty list and puts the exception message in status
                // instead of throwing.
                FileManager.FindAllFilesRegex(SceneRoot, SceneRegex, found, false);
            }
            catch (Exception e)
            {
                status = "scan failed: " + e.Message;
                return new List<CatalogItem>();
            }

            // Sorts by the same title that is displayed, ignoring case; DisplayTitle is recomputed
            // for each comparison.
            found.Sort(delegate(FileEntry a, FileEntry b)
            {
                return string.Compare(DisplayTitle(a), DisplayTitle(b), StringComparison.OrdinalIgnoreCase);
            });

            List<CatalogItem> list = new List<CatalogItem>(found.Count);
            for (int i = 0; i < found.Count; i++)
            {
                CatalogItem item = FromSceneEntry(found[i]);
                // Null and hidden entries are dropped, so the count in status covers only kept
                // scenes.
                if (item != null) list.Add(item);
            }

            status = list.Count + " scenes indexed";
            return list;
        }

        private static CatalogItem FromSceneEntry(FileEntry entry)
        {
            if (entry == null) return null;
            if (entry.IsHidden()) return null;

            VarFileEntry vf = entry as VarFileEntry;
            // Package entries use their SlashPath, or their Uid when it is empty; loose files go
            // through the SlashPath helper.
            string loadPath = vf != null ? Safe(vf.SlashPath, vf.Uid) : SlashPath(entry);
            string title = DisplayTitle(entry);
            string author = "Local";
            string package = "Loose file";
            string version = string.Empty;
            string badge = "LOCAL";
            // Package entries replace the local defaults with creator, name, version and the VAR
            // badge.
            if (vf != null && vf.Package != null)
            {
                author = Safe(vf.Package.Creator, "Unknown");
                package = Safe(vf.Package.Name, vf.Package.Uid);
                version = vf.Package.Version.ToString();
                badge = "VAR";
            }

            // Derives the thumbnail path without checking that the file exists:
            // "Saves/scene/a.json" gives "Saves/scene/a.jpg".
            string thumb = ReplaceExtension(loadPath, ".jpg");
            // Joins every shown field, so a query can match the title, author, package or version.
            string key = (title + " " + author + " " + package + " " + version).ToLowerInvariant();
            return new CatalogItem
            {
                LoadPath = loadPath,
                Title = title,
                Author = author,
                PackageName = package,
                Version = version,
                Badge = badge,
                SizeLabel = FormatSize(entry.Size),
                ThumbnailPath = thumb,
                SearchKey = key
            };
        }

        private static string DisplayTitle(FileEntry entry)
        {
            if (entry == null) return "Untitled";
            string n = entry.Name;
            if (string.IsNullOrEmpty(n)) n = SlashPath(entry);
            // Forward slashes make GetFileName split on either separator style: "x\\b.json" gives
            // "b".
            n = n.Replace('\\', '/');
            n = Path.GetFileName(n);
            if (!string.IsNullOrEmpty(n)) return Path.GetFileNameWithoutExtension(n);
            return "Untitled";
        }

        private static string SlashPath(FileEntry entry)
        {
            if (entry == null) return string.Empty;
            if (!string.IsNullOrEmpty(entry.SlashPath)) return entry.SlashPath;
            if (entry.Path == null) return string.Empty;
            return entry.Path.Replace('\\', '/');
        }

        private static string ReplaceExtension(string path, string extension)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            int dot = path.LastIndexOf('.');
            // A path with no dot gets the extension appended.
            if (dot < 0) return path + extension;
            return path.Substring(0, dot) + extension;
        }

        private static string Safe(string value, string fallback)
        {
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        private static string FormatSize(long size)
        {
            // Megabytes get one decimal (1572864 gives "1.5MB") and kilobytes are rounded (2048
            // gives "2KB"). A negative size shows as "0B".
            if (size >= 1048576L) return (size / 1048576f).ToString("0.0") + "MB";
            if (size >= 1024L) return (size / 1024f).ToString("0") + "KB";
            return Math.Max(0L, size) + "B";
        }
    }
}
