/*
 * Keeps a list of inclusive address ranges, each with a label and a free flag, and inserts new
 * ranges by merging them with overlapping ranges of the same kind. InsertExtent first checks every
 * overlapping range for a matching start-minus-label offset, and returns early when the new range
 * already lies inside an existing one. Otherwise it absorbs same-kind overlaps into one range and
 * appends it. ReinsertExtents replays another table through the same path.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.CompilerServices;


namespace ExtentManagement
{
    partial class ExtentTable
    {
        public List<Extent> Extents;

        public ExtentTable()
        {   
            Extents = new List<Extent>();
        }

        /// <summary>
        /// Each extent goes through InsertExtent, so merging and the consistency checks apply, and
        /// a conflict throws partway through the copy.
        /// </summary>
        public void ReinsertExtents(ExtentTable source)  // List copy
        {   
            foreach (Extent extent in source.Extents)
            {   
                InsertExtent(extent.Start, extent.Length, extent.Label, extent.IsFree);
            }
        }

        public void InsertExtent(uint start, uint length, uint label, bool isFree) // Stuff a region into list
        {
            // End is inclusive: start 10 with length 5 gives end 14.
            uint end = start + length - 1;
            bool covered = false;

            // Check if overlap with another region
            for (int i = 0; i < CountExtents(Extents); i++)
            {   
                Extent other = Extents[i];

                uint otherStart = other.Start;
                uint otherEnd = other.Start + other.Length - 1;
                uint otherLabel = other.Label;
                bool otherFree = other.IsFree;

                // Overlapping regions must keep the same label offset
                if (otherStart <= end && otherEnd >= start)
                {
                    // The cast to long keeps the subtraction from wrapping when the label exceeds
                    // the start. For example, start 100 with label 0 and start 120 with label 20
                    // share offset 100 and pass, but label 25 throws.
                    if ((long)start - label != (long)otherStart - otherLabel)
                    {
                        throw new Exception();
                    }
                }

                // Complete overlap, return
                if (otherStart <= start && otherEnd >= end)
                {
                    // A range fully inside an existing one must agree on the free flag.
                    if (isFree != otherFree)
                    {
                        throw new Exception();
                    }

                    covered = true;
                    break;
                }
            }

            if (covered == true)
            {
                return;
            }

            uint newStart = start;
            uint newEnd = end;
            uint newLabel = label;

            // Merge with overlapping regions of the same kind
            for (int i = 0; i < CountExtents(Extents); i++)
            {   
                uint otherStart = Extents[i].Start;
                uint otherEnd = Extents[i].Start + Extents[i].Length - 1;
                uint otherLabel = Extents[i].Label;

                // Overlaps of a different kind are left in place beside the new range.
                if (Extents[i].IsFree != isFree)
                {
                    continue;
                }

                // Completely before or after
                if (otherStart > newEnd || otherEnd < newStart)
                {
                    // Touching ranges stay separate: an extent ending at 9 is not merged with one
                    // starting at 10.
                    continue;
                }

                // Left side overlapped
                if (otherStart < newStart)
                {
                    newStart = otherStart;
                    // Taking the leftmost label keeps the merged range's offset, which the first
                    // loop already forced to match.
                    newLabel = otherLabel;
                }

                // Right side overlapped
                if (otherEnd > newEnd)
                {
                    newEnd = otherEnd;
                }

                RemoveExtentAt(Extents, i); // Delete current
                // After the loop's increment this restarts the scan at index 0. Removal shifts the
                // list, and the grown range may now overlap entries that were checked earlier.
                i = -1;
            }

            Extent added = new Extent();

            added.Start = newStart;
            added.Length = newEnd - newStart + 1;
            added.Label = newLabel;
            added.IsFree = isFree;

            Extents.Add(added);
        }

        internal static int CountExtents(object extents)
        {
            return ((List<Extent>)extents).Count;
        }

        internal static void RemoveExtentAt(object extents, int index)
        {
            ((List<Extent>)extents).RemoveAt(index);
        }

        /// <summary>
        /// Start minus Label is the offset that every overlapping extent must share.
        /// </summary>
        public struct Extent
        {
            public uint Start;
            public uint Length;
            public uint Label;
            public bool IsFree;
        }
    }
}
