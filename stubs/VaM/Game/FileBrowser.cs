// Stand-in for VaM's uFileBrowser.FileBrowser (the scene/file browser panel), its FileAndDirInfo entries
// and FileButton tiles: the browser's state and members; listing, sorting and paging are in
// FileBrowser.Listing.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using MVR.FileManagement;
using UnityEngine;
using UnityEngine.UI;

namespace uFileBrowser
{
    public partial class FileBrowser : MonoBehaviour
    {
        public class FileAndDirInfo
        {
            public FileEntry FileEntry;
            public DirectoryEntry DirectoryEntry;
            public string Name;
            public string FullName;
            public bool isDirectory;
            public bool isWriteable;
            public bool isHidden;
            public bool isHiddenModifiable;
            public bool isFavorite;
            public bool isTemplate;
            public bool isTemplateModifiable;
            public FileButton button;
        }

        public string fileFormat;
        public string fileRemovePrefix;
        public bool showDirs = true;
        public bool forceOnlyShowTemplates;
        public bool manageContentTransform = true;
        public int columnCount = 4;
        public Vector2 cellSize;
        public Vector2 cellSpacing;
        public Text statusField;
        public Text showingCountText;
        public Toggle dirOption;
        public RectTransform fileContent;
        public ScrollRect filesScrollRect;
        public FileButton fileButtonPrefab;

        protected bool cacheDirty = true;
        protected string currentPath;
        protected bool useFlatten;
        protected bool includeRegularDirsInFlatten;
        protected string currentPackageFilter;
        protected string lastCacheDir;
        protected bool lastCacheUseFlatten;
        protected string lastCacheFileFormat;
        protected string lastCacheFileRemovePrefix;
        protected DateTime lastCacheTime;
        protected string lastCachePackageFilter;
        protected bool lastCacheIncludeRegularDirsInFlatten;
        protected bool lastCacheShowDirs;
        protected bool lastCacheForceOnlyShowTemplates;
        protected List<FileAndDirInfo> cachedFiles = new List<FileAndDirInfo>();
        protected List<FileAndDirInfo> cachedDirs = new List<FileAndDirInfo>();
        protected bool threadHadException;
        protected string threadException;
        protected List<FileAndDirInfo> sortedFilesAndDirs = new List<FileAndDirInfo>();
        protected HashSet<FileButton> displayedFileButtons = new HashSet<FileButton>();
        protected bool _showHidden;
        protected bool _onlyFavorites;
        protected bool _onlyTemplates;
        protected string searchLower;
        protected int _page = 1;
        protected int _limitXMultiple = 20;
        protected int _totalPages = 1;

        protected void SyncSort()
        {
            sortedFilesAndDirs = new List<FileAndDirInfo>(cachedDirs);
            sortedFilesAndDirs.AddRange(cachedFiles);
            SyncDisplayed();
        }

        protected void HideButton(FileButton fb)
        {
            fb.gameObject.SetActive(false);
            displayedFileButtons.Remove(fb);
        }

        protected FileButton CreateFileButton(string text, string path, bool dir, bool writeable, bool hidden, bool hiddenModifiable, bool favorite, bool isTemplate, bool isTemplateModifiable)
        {
            FileButton fb = fileButtonPrefab != null ? Instantiate(fileButtonPrefab) : new GameObject(text, typeof(RectTransform)).AddComponent<FileButton>();
            fb.text = text;
            fb.fullPath = path;
            fb.isDir = dir;
            fb.rectTransform = fb.GetComponent<RectTransform>();
            Text label = fb.GetComponentInChildren<Text>(true);
            if (label != null) label.text = text;
            return fb;
        }

        protected IEnumerator DelaySetScroll(float scrollPos)
        {
            yield return null;
            if (filesScrollRect != null) filesScrollRect.verticalNormalizedPosition = scrollPos;
        }
    }

    public partial class FileButton : MonoBehaviour
    {
        public string text;
        public string fullPath;
        public bool isDir;
        public RectTransform rectTransform;
    }
}
