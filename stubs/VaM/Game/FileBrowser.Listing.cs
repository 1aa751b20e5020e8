// Stand-in for VaM's uFileBrowser.FileBrowser, its listing, sorting and paging: the folder's files from
// FileManager (flattened or not) gathered on a thread the browser waits for, sorted, filtered by the
// search, and one page of file buttons shown with its "first-last of total" count.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using MVR.FileManagement;
using UnityEngine;
using UnityEngine.UI;

namespace uFileBrowser
{
    public partial class FileBrowser
    {
        public InputField searchField;

        protected readonly List<ImageLoaderThreaded.QueuedImage> queuedThumbnails = new List<ImageLoaderThreaded.QueuedImage>();

        /// <summary>Files per page.</summary>
        public int limit
        {
            get { return _limitXMultiple; }
            set { _limitXMultiple = Math.Max(1, value); _page = 1; SyncDisplayed(); }
        }

        public int page
        {
            get { return _page; }
            set { _page = Mathf.Clamp(value, 1, _totalPages); SyncDisplayed(); }
        }

        // VaM's scene wires the browser's parts; the stand-in makes plain ones where none is set.
        protected void Awake()
        {
            if (fileContent == null)
            {
                filesScrollRect = Part("Scroll View").gameObject.AddComponent<ScrollRect>();
                fileContent = Part("Content");
                fileContent.SetParent(filesScrollRect.transform, false);
                filesScrollRect.content = fileContent;
                showingCountText = Part("ShowingCount").gameObject.AddComponent<Text>();
                statusField = Part("Status").gameObject.AddComponent<Text>();
                searchField = Part("Search").gameObject.AddComponent<InputField>();
            }
            if (fileButtonPrefab == null)
            {
                var prefab = new GameObject("FileButton", typeof(RectTransform));
                prefab.SetActive(false);
                fileButtonPrefab = prefab.AddComponent<FileButton>();
                fileButtonPrefab.fileIcon = new GameObject("Icon").AddComponent<RawImage>();
                fileButtonPrefab.fileIcon.transform.SetParent(prefab.transform, false);
                new GameObject("Text").AddComponent<Text>().transform.SetParent(prefab.transform, false);
            }
            if (searchField != null)
                searchField.onValueChanged.AddListener(SearchChanged);
        }

        private RectTransform Part(string name)
        {
            var rt = new GameObject(name).AddComponent<RectTransform>();
            rt.SetParent(transform, false);
            return rt;
        }

        public void GotoDirectory(string path, string pkgFilter = null, bool flatten = false, bool includeRegularDirs = false)
        {
            currentPath = FileManager.CleanDirectoryPath(path);
            currentPackageFilter = pkgFilter;
            useFlatten = flatten;
            includeRegularDirsInFlatten = includeRegularDirs;
            _page = 1;
            UpdateFileListCache();
        }

        // The cache is rebuilt on a thread when the listing's inputs changed; the browser waits for it.
        protected void UpdateFileListCache()
        {
            if (cacheDirty || currentPath != lastCacheDir || useFlatten != lastCacheUseFlatten ||
                fileFormat != lastCacheFileFormat || fileRemovePrefix != lastCacheFileRemovePrefix ||
                FileManager.lastPackageRefreshTime > lastCacheTime || currentPackageFilter != lastCachePackageFilter ||
                includeRegularDirsInFlatten != lastCacheIncludeRegularDirsInFlatten || showDirs != lastCacheShowDirs ||
                forceOnlyShowTemplates != lastCacheForceOnlyShowTemplates ||
                FileManager.CheckIfDirectoryChanged(currentPath, lastCacheTime, useFlatten))
            {
                ClearSearch();
                foreach (var fd in cachedFiles) if (fd.button != null) Destroy(fd.button.gameObject);
                foreach (var fd in cachedDirs) if (fd.button != null) Destroy(fd.button.gameObject);
                displayedFileButtons.Clear();
                threadHadException = false;
                var thread = new Thread(UpdateFileListCacheThreadSafe);
                thread.Start();
                thread.Join();
                if (threadHadException && statusField != null) statusField.text = threadException;
                if (dirOption != null) dirOption.gameObject.SetActive(showDirs);
                ClearImageQueue();
            }
            SyncSort();
        }

        protected void UpdateFileListCacheThreadSafe()
        {
            try
            {
                var found = new List<FileEntry>();
                var dirs = new List<FileAndDirInfo>();
                FileManager.FindAllFilesRegex(currentPath, "\\.(" + (string.IsNullOrEmpty(fileFormat) ? "[^.]+" : fileFormat) + ")$", found, useFlatten);
                if (!useFlatten || includeRegularDirsInFlatten)
                {
                    foreach (var sub in System.IO.Directory.GetDirectories(FileManager.FullPath(currentPath)))
                        dirs.Add(DirInfo(new SystemDirectoryEntry(currentPath + "/" + System.IO.Path.GetFileName(sub))));
                }
                if (!useFlatten)
                {
                    // The folder's own files only; its sub-folders are listed as directories.
                    found.RemoveAll(fe => (fe is VarFileEntry v ? v.InternalSlashPath : fe.SlashPath).LastIndexOf('/') != currentPath.Length);
                    foreach (var de in FileManager.FindVarDirectories(currentPath, true))
                        foreach (var sub in de.VarSubDirectories) dirs.Add(DirInfo(sub));
                }
                var files = new List<FileAndDirInfo>();
                foreach (var fe in found)
                {
                    var vfe = fe as VarFileEntry;
                    if (currentPackageFilter != null && (vfe == null || vfe.Package.Uid != currentPackageFilter)) continue;
                    bool template = fe.Name.EndsWith(".vac");
                    if (forceOnlyShowTemplates && !template) continue;
                    files.Add(new FileAndDirInfo
                    {
                        FileEntry = fe, FullName = fe.Uid, isWriteable = vfe == null, isHidden = fe.IsHidden(),
                        isHiddenModifiable = true, isTemplate = template, isTemplateModifiable = vfe == null,
                        Name = !string.IsNullOrEmpty(fileRemovePrefix) && fe.Name.StartsWith(fileRemovePrefix)
                            ? fe.Name.Substring(fileRemovePrefix.Length) : fe.Name,
                    });
                }
                files.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                cachedFiles = files;
                cachedDirs = showDirs ? dirs : new List<FileAndDirInfo>();
                lastCacheDir = currentPath;
                lastCacheUseFlatten = useFlatten;
                lastCacheFileFormat = fileFormat;
                lastCacheFileRemovePrefix = fileRemovePrefix;
                lastCachePackageFilter = currentPackageFilter;
                lastCacheIncludeRegularDirsInFlatten = includeRegularDirsInFlatten;
                lastCacheShowDirs = showDirs;
                lastCacheForceOnlyShowTemplates = forceOnlyShowTemplates;
                lastCacheTime = DateTime.Now;
                cacheDirty = false;
            }
            catch (Exception e)
            {
                threadHadException = true;
                threadException = "Exception during file list: " + e.Message;
            }
        }

        private static FileAndDirInfo DirInfo(DirectoryEntry de)
        {
            return new FileAndDirInfo
            {
                DirectoryEntry = de, Name = System.IO.Path.GetFileName(de.Uid), FullName = de.Uid, isDirectory = true,
                isWriteable = !(de is VarDirectoryEntry), isHidden = de.IsHidden(), isHiddenModifiable = true,
            };
        }

        // The entries that pass the filters and the search; the current page's as buttons.
        protected void SyncDisplayed()
        {
            int first = (_page - 1) * _limitXMultiple + 1, last = _page * _limitXMultiple, count = 0;
            foreach (var fd in sortedFilesAndDirs)
            {
                bool pass = (_showHidden || !fd.isHidden) && (!_onlyFavorites || fd.isFavorite) && (!_onlyTemplates || fd.isTemplate) &&
                            (string.IsNullOrEmpty(searchLower) || fd.FullName.ToLowerInvariant().Contains(searchLower));
                if (pass) count++;
                if (!pass || count < first || count > last)
                {
                    if (fd.button != null) HideButton(fd.button);
                    continue;
                }
                if (fd.button == null)
                    fd.button = CreateFileButton(fd.Name, fd.FullName, fd.isDirectory, fd.isWriteable, fd.isHidden,
                        fd.isHiddenModifiable, fd.isFavorite, fd.isTemplate, fd.isTemplateModifiable);
                fd.button.gameObject.SetActive(true);
                fd.button.transform.SetParent(fileContent, false);
                displayedFileButtons.Add(fd.button);
                SyncFileButtonImage(fd.button);
            }
            if (showingCountText != null)
                showingCountText.text = first + "-" + Math.Min(last, count) + " of " + count;
            _totalPages = (count - 1) / _limitXMultiple + 1;
        }

        public void SearchChanged(string s)
        {
            searchLower = string.IsNullOrEmpty(s) ? null : s.ToLowerInvariant();
            _page = 1;
            SyncDisplayed();
        }

        protected void ClearSearch()
        {
            if (searchField != null) searchField.text = string.Empty;
            searchLower = null;
        }

        // A file's thumbnail is the .jpg of the same name, queued once to the image loader.
        protected void SyncFileButtonImage(FileButton fb)
        {
            if (fb.isDir || fb.imgPath != null || ImageLoaderThreaded.singleton == null) return;
            fb.imgPath = Regex.Replace(fb.fullPath, "\\.[^./:]+$", ".jpg");
            if (!FileManager.FileExists(fb.imgPath)) return;
            var qi = new ImageLoaderThreaded.QueuedImage { imgPath = fb.imgPath, isThumbnail = true };
            qi.callback = q => { if (fb != null && fb.fileIcon != null) fb.fileIcon.texture = q.tex; queuedThumbnails.Remove(q); };
            queuedThumbnails.Add(qi);
            ImageLoaderThreaded.singleton.QueueThumbnail(qi);
        }

        public void ClearImageQueue()
        {
            foreach (var qi in queuedThumbnails) qi.cancel = true;
            queuedThumbnails.Clear();
        }
    }

    public partial class FileButton
    {
        public RawImage fileIcon;
        public string imgPath;
    }
}

namespace MVR.FileManagement
{
    // A loose folder under the VaM folder, as the browser lists it.
    public class SystemDirectoryEntry : DirectoryEntry
    {
        public SystemDirectoryEntry(string path)
        {
            Path = path;
            Uid = path.Replace('\\', '/');
            UidLowerInvariant = Uid.ToLowerInvariant();
        }

        public override bool IsHidden() { return System.IO.File.Exists(FileManager.FullPath(Path) + ".hide"); }
    }
}
