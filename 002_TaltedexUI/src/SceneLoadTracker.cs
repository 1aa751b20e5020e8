/*
 * Tracks scene-load progress by comparing running counts with expected totals. Begin clears all
 * state and reads totals from the scene JSON: atoms, distinct Person ids, morph entries, and
 * distinct texture, bundle and sound paths. During the load, callers report events: TrackStatus,
 * QueueImage/ProcessImage, BeginMorphRestore/CompleteMorphRestore, TrackAudioClip and
 * TrackAssetLoaded. CompleteScene ends the run but keeps every count readable. The image sets and
 * counters are guarded by one lock; no other state is locked.
 */
using System;
using System.Collections.Generic;
using SimpleJSON;

namespace Taltedex.UI
{
    // Tracks the current VaM scene's load progress from what VaM reports: atom
    // load/restore status updates, queued and processed images, morph restore
    // batches and scene audio clips.
    internal sealed class SceneLoadTracker
    {
        /// <summary>
        /// Atom ids parsed from status text; a HashSet so a repeated status line counts once.
        /// </summary>
        private readonly HashSet<string> _loadedAtoms = new HashSet<string>();
        private readonly HashSet<string> _restoredAtoms = new HashSet<string>();
        private readonly HashSet<string> _queuedImages = new HashSet<string>();
        private readonly HashSet<string> _processedImages = new HashSet<string>();
        private readonly HashSet<string> _personAtoms = new HashSet<string>();
        private readonly List<URLAudioClip> _sceneAudio = new List<URLAudioClip>();
        /// <summary>
        /// Keyed by loader object identity, so LoadedBundleCount counts distinct loaders rather
        /// than paths.
        /// </summary>
        private readonly HashSet<object> _loadedAssets = new HashSet<object>();
        private readonly object _imageSetsLock = new object();
        /// <summary>
        /// Set by a "Post-Restore" status, after which both restored-count properties return their
        /// full totals.
        /// </summary>
        private bool _allRestored;
        /// <summary>
        /// Incremented on every ProcessImage call while Active, even for a path already processed,
        /// so these can exceed the number of distinct processed paths.
        /// </summary>
        private int _cachedImages;
        private int _coldImages;

        // The image sets and counters may be touched from both Unity and preprocess
        // threads, so every access goes through the same lock.
        public int CachedImageCount { get { lock (_imageSetsLock) return _cachedImages; } }
        public int ColdImageCount { get { lock (_imageSetsLock) return _coldImages; } }
        public int AtomCount { get; private set; }
        public int TextureCount { get; private set; }
        public int BundleCount { get; private set; }
        public int MorphCount { get; private set; }
        public bool Active { get; private set; }
        public bool Complete { get; private set; }
        public int ActiveMorphBatch { get; private set; }
        public int CompletedMorphs { get; private set; }
        public int LoadedAtomCount { get { return _loadedAtoms.Count; } }
        public int RestoredAtomCount { get { return _restoredAtoms.Count; } }
        public int QueuedImageCount { get { lock (_imageSetsLock) return _queuedImages.Count; } }
        public int PersonCount { get; private set; }
        public int SoundCount { get; private set; }
        public int RestoredPersonCount
        {
            get
            {
                // A person counts once its id appears in either set; e.g. persons {A, B} and the
                // status "Loading Atom A" give 1.
                if (_allRestored) return PersonCount;
                int count = 0;
                foreach (string uid in _personAtoms)
                    if (_restoredAtoms.Contains(uid) || _loadedAtoms.Contains(uid)) count++;
                return count;
            }
        }
        /// <summary>
        /// Non-person atoms, clamped at zero.
        /// </summary>
        public int ObjectCount { get { return Math.Max(0, AtomCount - PersonCount); } }
        public int RestoredObjectCount
        {
            get
            {
                // Counts non-person ids in the union of the loaded and restored sets without
                // counting any id twice. For example, with 5 atoms and 2 persons (one of them A),
                // loaded {A, X} and restored {X, Y} give 2. The result is capped at ObjectCount
                // because status ids need not match the JSON.
                if (_allRestored) return ObjectCount;
                int count = 0;
                foreach (string uid in _loadedAtoms)
                    if (!_personAtoms.Contains(uid)) count++;
                foreach (string uid in _restoredAtoms)
                    if (!_personAtoms.Contains(uid) && !_loadedAtoms.Contains(uid)) count++;
                return Math.Min(count, ObjectCount);
            }
        }
        public int LoadedSoundCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _sceneAudio.Count; i++)
                {
                    URLAudioClip clip = _sceneAudio[i];
                    if (clip == null) continue;
                    // A clip counts once it is ready, has failed or was removed; a property access
                    // that throws leaves the clip uncounted.
                    try { if (clip.ready || clip.error || clip.removed) count++; }
                    catch (Exception) { }
                }
                return count;
            }
        }
        public int LoadedBundleCount { get { return _loadedAssets.Count; } }
        public int ProcessedImageCount { get { lock (_imageSetsLock) return _processedImages.Count; } }

        /// <summary>
        /// Clears every set and counter before reading the new scene. With null JSON the tracker is
        /// still Active, but all totals stay 0.
        /// </summary>
        public void Begin(JSONNode sceneJson)
        {
            _loadedAtoms.Clear();
            _restoredAtoms.Clear();
            lock (_imageSetsLock)
            {
                _queuedImages.Clear();
                _processedImages.Clear();
                _cachedImages = 0;
                _coldImages = 0;
            }
            _personAtoms.Clear();
            _sceneAudio.Clear();
            _loadedAssets.Clear();
            _allRestored = false;
            AtomCount = 0;
            PersonCount = 0;
            TextureCount = 0;
            BundleCount = 0;
            SoundCount = 0;
            MorphCount = 0;
            ActiveMorphBatch = 0;
            CompletedMorphs = 0;
            Active = true;
            Complete = false;
            if (sceneJson == null) return;

            // A missing atoms entry, or one that is not an array, gives zero atoms, persons and
            // morphs.
            JSONArray atoms = ArrayOrNull(sceneJson["atoms"]);
            AtomCount = atoms != null ? atoms.Count : 0;
            MorphCount = CountSceneMorphs(atoms);
            CollectPersons(atoms);

            // Case-insensitive sets count paths that differ only in letter case as one asset.
            var textures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var bundles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sounds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectAssetPaths(sceneJson, textures, bundles, sounds);
            TextureCount = textures.Count;
            BundleCount = bundles.Count;
            SoundCount = sounds.Count;
        }

        public void TrackAudioClip(URLAudioClip clip)
        {
            // A linear Contains check drops duplicate clips.
            if (clip == null || _sceneAudio.Contains(clip)) return;
            _sceneAudio.Add(clip);
        }

        public void TrackAssetLoaded(object loader)
        {
            if (loader != null) _loadedAssets.Add(loader);
        }

        public void CompleteScene()
        {
            Complete = true;
            Active = false;
            // Counts are kept after completion so final values can still be read.
            ActiveMorphBatch = 0;
        }

        public void TrackStatus(string status)
        {
            if (string.IsNullOrEmpty(status)) return;
            const string loadPrefix = "Loading Atom ";
            const string restorePrefix = "Restoring atom ";
            // Prefix matching is ordinal and case-sensitive, and the rest of the string is taken
            // as the id; e.g. "Loading Atom Person#2" adds "Person#2".
            if (status.StartsWith(loadPrefix, StringComparison.Ordinal))
                AddAtom(_loadedAtoms, status.Substring(loadPrefix.Length));
            else if (status.StartsWith(restorePrefix, StringComparison.Ordinal))
                AddAtom(_restoredAtoms, status.Substring(restorePrefix.Length));
            else if (status == "Post-Restore")
                MarkAllAtomsRestored();
        }

        public void QueueImage(ImageLoaderThreaded.QueuedImage image)
        {
            string path = ImagePath(image);
            if (string.IsNullOrEmpty(path)) return;
            // Queued paths are recorded whether or not a load is active.
            lock (_imageSetsLock) _queuedImages.Add(path);
        }

        public void ProcessImage(ImageLoaderThreaded.QueuedImage image)
        {
            string path = ImagePath(image);
            if (string.IsNullOrEmpty(path)) return;
            lock (_imageSetsLock)
            {
                _processedImages.Add(path);
                // After CompleteScene the path is still recorded, but it is no longer counted as
                // cached or cold.
                if (!Active) return;
                if (image.preprocessed) _cachedImages++;
                else _coldImages++;
            }
        }

        /// <summary>
        /// The batch size is the storable's morphs plus morphsOtherGender entries; callers pass the
        /// returned value to CompleteMorphRestore.
        /// </summary>
        public int BeginMorphRestore(JSONClass jc)
        {
            int count = CountMorphs(jc);
            ActiveMorphBatch = count;
            return count;
        }

        public void CompleteMorphRestore(int count)
        {
            // Counts of zero or less are ignored, and nothing checks the count against the active
            // batch.
            if (count > 0) CompletedMorphs += count;
            ActiveMorphBatch = 0;
        }

        /// <summary>
        /// Depth-first walk of the whole JSON tree with an explicit stack; only nodes without
        /// children are classified. For example, the leaf value "Custom\Images\a.PNG" becomes
        /// "Custom/Images/a.PNG" and counts as a texture. Only the first matching category applies.
        /// </summary>
        private static void CollectAssetPaths(JSONNode root, HashSet<string> textures,
                                              HashSet<string> bundles, HashSet<string> sounds)
        {
            var nodes = new Stack<JSONNode>();
            nodes.Push(root);
            while (nodes.Count > 0)
            {
                JSONNode node = nodes.Pop();
                if (node == null) continue;
                bool hasChildren = false;
                foreach (JSONNode child in node.Childs)
                {
                    nodes.Push(child);
                    hasChildren = true;
                }
                if (hasChildren) continue;

                string value = node.Value;
                if (string.IsNullOrEmpty(value)) continue;
                string path = NormalizePath(value);
                if (IsTexturePath(path)) textures.Add(path);
                else if (IsBundlePath(path)) bundles.Add(path);
                else if (IsAudioPath(path)) sounds.Add(path);
            }
        }

        private void CollectPersons(JSONArray atoms)
        {
            if (atoms == null) return;
            for (int i = 0; i < atoms.Count; i++)
            {
                JSONClass atom = ObjectOrNull(atoms[i]);
                if (atom == null) continue;
                string type = StringOrNull(atom["type"]);
                string uid = StringOrNull(atom["id"]);
                // The type must equal "Person" exactly; ids are deduplicated, so PersonCount is
                // the number of distinct person ids.
                if (type == "Person" && !string.IsNullOrEmpty(uid)) _personAtoms.Add(uid);
            }
            PersonCount = _personAtoms.Count;
        }

        private void MarkAllAtomsRestored()
        {
            // The padding is named from the set's current size. For example, with 4 atoms and
            // restored {A}, it adds "__restored_1", "__restored_2" and "__restored_3".
            _allRestored = true;
            // Pad the restored set so count-based progress reaches the atom total
            // once VaM reports post-restore.
            for (int i = 0; i < AtomCount && _restoredAtoms.Count < AtomCount; i++)
                _restoredAtoms.Add("__restored_" + _restoredAtoms.Count);
        }

        private static void AddAtom(HashSet<string> set, string uid)
        {
            if (!string.IsNullOrEmpty(uid)) set.Add(uid);
        }

        private static int CountSceneMorphs(JSONArray atoms)
        {
            if (atoms == null) return 0;
            int count = 0;
            for (int i = 0; i < atoms.Count; i++)
            {
                JSONClass atom = ObjectOrNull(atoms[i]);
                // Entries that are not objects, or that have no storables array, add nothing.
                JSONArray storables = atom != null ? ArrayOrNull(atom["storables"]) : null;
                if (storables == null) continue;
                for (int j = 0; j < storables.Count; j++)
                    count += CountMorphs(ObjectOrNull(storables[j]));
            }
            return count;
        }

        /// <summary>
        /// The as cast yields null for a node of the wrong JSON type, so callers only need a null
        /// check.
        /// </summary>
        private static JSONArray ArrayOrNull(JSONNode node) { return node == null ? null : node as JSONArray; }
        private static JSONClass ObjectOrNull(JSONNode node) { return node == null ? null : node as JSONClass; }
        private static string StringOrNull(JSONNode node) { return node == null ? null : node.Value; }

        private static int CountMorphs(JSONClass jc)
        {
            if (jc == null) return 0;
            int count = 0;
            JSONArray morphs = ArrayOrNull(jc["morphs"]);
            if (morphs != null) count += morphs.Count;
            JSONArray otherGenderMorphs = ArrayOrNull(jc["morphsOtherGender"]);
            if (otherGenderMorphs != null) count += otherGenderMorphs.Count;
            return count;
        }

        private static string ImagePath(ImageLoaderThreaded.QueuedImage image)
        {
            // Null, empty and the literal "NULL" are all treated as no image path.
            return image == null || string.IsNullOrEmpty(image.imgPath) || image.imgPath == "NULL"
                ? null : NormalizePath(image.imgPath);
        }

        private static string NormalizePath(string path)
        {
            // Only slashes and surrounding whitespace change; letter case is kept, and the sets
            // and suffix checks ignore case.
            return path.Replace('\\', '/').Trim();
        }

        private static bool IsTexturePath(string path)
        {
            return EndsWithAny(path, ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".gif", ".exr", ".hdr");
        }

        private static bool IsBundlePath(string path)
        {
            return EndsWithAny(path, ".assetbundle", ".unity3d");
        }

        private static bool IsAudioPath(string path)
        {
            return EndsWithAny(path, ".mp3", ".wav", ".ogg");
        }

        private static bool EndsWithAny(string value, params string[] suffixes)
        {
            for (int i = 0; i < suffixes.Length; i++)
                if (value.EndsWith(suffixes[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
