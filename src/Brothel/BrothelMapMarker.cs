/*
 * Keeps one map marker GameObject per brothel id in a static dictionary. SyncMarkersWithBrothels
 * compares that dictionary with BrothelManager.Locations, creating missing markers and destroying
 * those whose brothel no longer exists. Entries are removed both by the static methods and by
 * OnDestroy, which only drops the entry that still points at the object being destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace bigpimpin.Brothel
{
    public class BrothelMapMarker : MonoBehaviour
    {
        public string BrothelId;
        private static readonly Dictionary<string, BrothelMapMarker> _markers = new Dictionary<string, BrothelMapMarker>();

        public static IReadOnlyDictionary<string, BrothelMapMarker> Markers => _markers;

        public static BrothelMapMarker CreateMarker(string brothelId, Vector3 position)
        {
            if (string.IsNullOrEmpty(brothelId)) return null;
            // An existing marker is returned as is, and the given position is ignored.
            if (_markers.ContainsKey(brothelId)) return _markers[brothelId];
            GameObject go = new GameObject($"BrothelMarker_{brothelId}");
            go.transform.position = position;
            BrothelMapMarker marker = go.AddComponent<BrothelMapMarker>();
            marker.BrothelId = brothelId;
            _markers.Add(brothelId, marker);
            return marker;
        }

        public static void RemoveMarker(string brothelId)
        {
            if (!_markers.ContainsKey(brothelId)) return;
            BrothelMapMarker marker = _markers[brothelId];
            // Unity's == reports a destroyed marker as null, so an object already gone is skipped.
            if (marker != null)
            {
                Object.Destroy(marker.gameObject);
            }
            // Removed now because Destroy is deferred to the end of the frame; OnDestroy then
            // finds no entry, or a newer marker, and leaves it alone.
            _markers.Remove(brothelId);
        }

        public static void ClearAllMarkers()
        {
            // Destroy is deferred, so OnDestroy cannot change the dictionary while these values
            // are being enumerated.
            foreach (var marker in _markers.Values)
            {
                if (marker != null)
                {
                    Object.Destroy(marker.gameObject);
                }
            }
            _markers.Clear();
        }

        public static void SyncMarkersWithBrothels()
        {
            var brothels = BrothelManager.Locations;
            var existingIds = new HashSet<string>();
            foreach (var brothel in brothels)
            {
                if (brothel == null) continue;
                existingIds.Add(brothel.Id);
                if (!_markers.ContainsKey(brothel.Id))
                {
                    CreateMarker(brothel.Id, GetPositionForLocation(brothel));
                }
            }
            // Stale ids are collected first because removing from _markers while enumerating its
            // keys would throw.
            List<string> toRemove = new List<string>();
            foreach (var markerId in _markers.Keys)
            {
                if (!existingIds.Contains(markerId))
                {
                    toRemove.Add(markerId);
                }
            }
            foreach (var id in toRemove)
            {
                RemoveMarker(id);
            }
        }

        private static Vector3 GetPositionForLocation(BrothelLocation location)
        {
            // Position comes from substrings of the name; a name with neither substring, such as
            // the default Midnight Suites, sits at the origin.
            if (location.Name.Contains("Downtown")) return new Vector3(125, 0, 210);
            if (location.Name.Contains("Harbor")) return new Vector3(340, 0, 90);
            return Vector3.zero;
        }

        private void OnDestroy()
        {
            if (string.IsNullOrEmpty(BrothelId)) return;
            // Only this marker's own entry: a marker recreated under the same id stays tracked.
            if (_markers.TryGetValue(BrothelId, out BrothelMapMarker tracked) && tracked == this)
            {
                _markers.Remove(BrothelId);
            }
        }
    }
}
