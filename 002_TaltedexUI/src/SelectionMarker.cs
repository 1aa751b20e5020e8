/*
 * Tick builds one marker object the first time it is needed, then moves it to the selected atom's
 * main controller and scales it from the config; with no target it hides the marker. Nothing shows
 * until BindConfig has run, since an unbound Enabled counts as off. Destroy drops the object and
 * calls MarkerGeometry.Destroy, so the next Tick with a target builds everything anew.
 */
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Taltedex.UI
{
    // The ring at the feet of the atom VaM has selected and the beam above it, built from MarkerGeometry's
    // meshes: each drawn with the front material where it is visible and the behind one where it is hidden.
    // Follows the selection every frame; hidden when nothing is selected or the switch is off.
    internal static class SelectionMarker
    {
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _radius;
        private static ConfigEntry<float> _beamHeight;
        private static GameObject _root;
        private static GameObject _beam;
        private static Atom _target;

        internal static void BindConfig(ConfigFile config)
        {
            _enabled    = config.Bind("SelectionMarker", "Enabled", true,
                "Draws a ring at the feet of the atom selected in VaM and a beam above it. false = no marker.");
            _radius     = config.Bind("SelectionMarker", "Radius", 0.45f,
                "Radius of the ring and the beam, in meters.");
            _beamHeight = config.Bind("SelectionMarker", "BeamHeight", 2.2f,
                "Height of the beam above the ring, in meters. 0 = ring only.");
        }

        internal static void SetLog(ManualLogSource log) { _log = log; }

        internal static void Tick()
        {
            SuperController sc = SuperController.singleton;
            // Enabled being off, an unbound Enabled entry, or no SuperController all give a null
            // atom, which leads to the hide path below.
            Atom atom = _enabled != null && _enabled.Value && sc != null ? sc.GetSelectedAtom() : null;
            FreeControllerV3 main = atom != null ? atom.mainController : null;
            if (main == null)
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                // This logs once, on the call that loses the target, not on every call while the
                // marker is hidden.
                if (_target != null) Info("hidden");
                _target = null;
                return;
            }

            if (_root == null) Build();
            Vector3 feet = main.transform.position;
            // Radius is floored at 0.01, so a setting of 0 or -1 still gives a tiny ring rather
            // than a flattened one.
            float r = Mathf.Max(0.01f, _radius.Value);
            _root.transform.position = feet;
            _root.transform.localScale = new Vector3(r, 1f, r);
            // The beam is a child, so it inherits the root's (r, 1, r) scale: its width follows
            // Radius while its height is BeamHeight alone. The height is clamped at 0 so a
            // negative setting never flips the beam.
            _beam.transform.localScale = new Vector3(1f, Mathf.Max(0f, _beamHeight.Value), 1f);
            _beam.SetActive(_beamHeight.Value > 0f);
            if (!_root.activeSelf) _root.SetActive(true);
            // This logs only when the selection changes, with the position rounded to at most two
            // decimals and a dot as separator.
            if (atom != _target)
            {
                _target = atom;
                Vector3 at = _root.transform.position;
                Info(string.Format(CultureInfo.InvariantCulture, "on {0} at ({1:0.##}, {2:0.##}, {3:0.##})", atom.uid, at.x, at.y, at.z));
            }
        }

        internal static void Destroy()
        {
            // Unity destroys the object at the end of the frame, but the fields are cleared now so
            // that the next Tick calls Build.
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _beam = null;
            _target = null;
            MarkerGeometry.Destroy();
        }

        private static void Build()
        {
            _root = new GameObject("taltedex-selection-marker");
            // The marker survives scene loads, so only Destroy removes it.
            Object.DontDestroyOnLoad(_root);
            AddMesh(_root, MarkerGeometry.Ring());
            _beam = new GameObject("beam");
            _beam.transform.SetParent(_root.transform, false);
            AddMesh(_beam, MarkerGeometry.Beam());
        }

        private static void AddMesh(GameObject go, Mesh mesh)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            // One submesh, two materials: Unity draws it once with each.
            renderer.sharedMaterials = new[] { MarkerGeometry.Front(), MarkerGeometry.Behind() };
        }

        private static void Info(string message) { if (_log != null) _log.LogInfo("[SelectionMarker] " + message); }
    }
}
