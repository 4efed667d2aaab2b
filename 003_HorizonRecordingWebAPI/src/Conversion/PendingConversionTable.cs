/*
 * Keeps a process-wide first-in, first-out queue of distinct integer items awaiting conversion,
 * where every method locks one shared object, Add appends and drops duplicates, and Get takes the
 * oldest item or returns -1 when the queue is empty.
 */
using Horizon.Recording.WebAPI.EventCounter;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Horizon.Recording.WebAPI.Conversion
{
    public static class PendingConversionTable
    {
        /// <summary>
        /// Guards every read and write of ItemList; a separate lock object is needed because Add
        /// replaces the list instance.
        /// </summary>
        private static readonly object SyncRoot = new();

        private static List<int> ItemList = new();

        public static void Add(int item)
        {
            lock (SyncRoot)
            {
                RecordingServerEventCounter.Log.AddConversion();

                ItemList.Add(item);

                // Distinct keeps the first occurrence in order, so adding 3 to [3, 5] leaves [3,
                // 5] and the queued position is unchanged.
                ItemList = ItemList.Distinct().ToList();

                LogManager.GetCurrentClassLogger().Trace("Pending Conversion Queue Depth Increased to: {0}", ItemList.Count);
            }
        }

        public static void Add(List<int> item)
        {
            lock (SyncRoot)
            {
                RecordingServerEventCounter.Log.AddConversions(item.Count);
                ItemList.AddRange(item);

                ItemList = ItemList.Distinct().ToList();

                LogManager.GetCurrentClassLogger().Trace("Pending Conversion Queue Depth Increased to: {0}", ItemList.Count);
            }
        }

        public static int Get()
        {
            lock (SyncRoot)
            {
                if (ItemList.Count <= 0)
                {
                    // -1 signals an empty queue.
                    return -1;
                }

                var item = ItemList[0];
                // Removing index 0 makes Get return items in insertion order.
                ItemList.RemoveAt(0);

                LogManager.GetCurrentClassLogger().Trace("Pending Conversion Queue Depth Decreased to: {0}", ItemList.Count);

                return item;
            }
        }

        public static int GetCount()
        {
            lock (SyncRoot)
            {
                return ItemList.Count;
            }
        }

        public static void Reset()
        {
            lock (SyncRoot)
            {
                ItemList.Clear();
            }
        }
    }
}
