/*
 * Tracks whether a collider tagged "Player" is inside this object's trigger. Enter and exit set or
 * clear a flag and log TargetBrothelId. IsPlayerInside reports that flag. Exceptions in either
 * handler are logged rather than thrown. Only collider events change the flag.
 */
using System;
using bigpimpin.NPC;
using UnityEngine;

namespace bigpimpin.World
{
    public class DoorTarget : MonoBehaviour
    {
        /// <summary>
        /// Used here only in the enter and exit log messages.
        /// </summary>
        public string TargetBrothelId;
        /// <summary>
        /// A plain flag, not a count: if two colliders tagged "Player" enter, the first one to
        /// leave clears it.
        /// </summary>
        private bool _playerInside;

        private void OnTriggerEnter(Collider other)
        {
            try
            {
                if (other == null) return;
                if (!IsPlayer(other)) return;
                _playerInside = true;
                OnPlayerEntered();
            }
            catch (Exception e) { Debug.LogError($"[DoorTarget] OnTriggerEnter error: {e}"); }
        }

        private void OnTriggerExit(Collider other)
        {
            try
            {
                if (other == null) return;
                if (!IsPlayer(other)) return;
                _playerInside = false;
                OnPlayerExited();
            }
            catch (Exception e) { Debug.LogError($"[DoorTarget] OnTriggerExit error: {e}"); }
        }

        private bool IsPlayer(Collider other)
        {
            // Any exception from the tag check counts as not a player.
            try { return other.CompareTag("Player"); }
            catch { return false; }
        }

        private void OnPlayerEntered()
        {
            Debug.Log($"[DoorTarget] Player entered brothel: {TargetBrothelId}");
        }

        private void OnPlayerExited()
        {
            Debug.Log($"[DoorTarget] Player exited brothel: {TargetBrothelId}");
        }

        public bool IsPlayerInside() { return _playerInside; }
    }
}
