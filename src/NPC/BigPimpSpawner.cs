/*
 * Publishes the most recently awakened instance through a static field, and each later Awake
 * overwrites the earlier one.
 */
using UnityEngine;
using ScheduleOne.Messaging;
using ScheduleOne.Storage;
using ScheduleOne.Product;
using ScheduleOne.DevUtilities;
using ScheduleOne.UI.Handover;

namespace bigpimpin.NPC
{
    public class BigPimpSpawner : MonoBehaviour
    {
        public static BigPimpSpawner Instance;

        void Awake()
        {
            Instance = this;
        }
    }
}
