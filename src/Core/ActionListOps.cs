/*
 * Checks 0-based positions for the action-list tools and builds edited copies of action arrays.
 * ResolveInsertIndex and CheckIndex throw InvalidParams before an edit is made. Insert, RemoveAt
 * and Move then copy the array into a List, apply one change and return a new array, so the array
 * passed in is not modified.
 */
using System;
using System.Collections.Generic;

namespace PummelPartyMcp.Core
{
    // Index handling for the action-list editing tools.
    public static class ActionListOps
    {
        // insert_action's 'index': absent (or == Count) appends, 0..Count-1 inserts before that action,
        // anything else is InvalidParams. Returns the resolved 0-based index.
        public static int ResolveInsertIndex(int? index, int count, out bool append)
        {
            // Example with count 3: an index of null or 3 appends and returns 3, an index of 2
            // inserts before the third action, and -1 or 4 throws.
            if (index == null || index.Value == count)
            {
                append = true;
                return count;
            }
            if (index.Value < 0 || index.Value > count)
            {
                throw RpcException.InvalidParams("'index' must be between 0 and " + count +
                    " (the list has " + count + " action" + (count == 1 ? "" : "s") +
                    "; " + count + " or omitted = append)");
            }
            append = false;
            return index.Value;
        }

        // 0-based index of an existing action.
        public static void CheckIndex(int index, int count, string name)
        {
            // The empty list is checked first, so the message never reads "between 0 and -1".
            if (count == 0)
            {
                throw RpcException.InvalidParams("'" + name + "': the action list is empty");
            }
            if (index < 0 || index >= count)
            {
                throw RpcException.InvalidParams("'" + name + "' must be between 0 and " + (count - 1) +
                    " (the list has " + count + " action" + (count == 1 ? "" : "s") + ")");
            }
        }

        public static T[] Insert<T>(T[] arr, int index, T item)
        {
            // A null array is treated as empty, so inserting at 0 into null gives a one-element
            // array.
            var list = new List<T>(arr ?? new T[0]);
            list.Insert(index, item);
            return list.ToArray();
        }

        public static T[] RemoveAt<T>(T[] arr, int index)
        {
            // Indices are not checked here, and List throws ArgumentOutOfRangeException for an
            // out-of-range index, so validate with CheckIndex first.
            var list = new List<T>(arr);
            list.RemoveAt(index);
            return list.ToArray();
        }

        public static T[] Move<T>(T[] arr, int from, int to)
        {
            var list = new List<T>(arr);
            var item = list[from];
            list.RemoveAt(from);
            // 'to' indexes the list after the removal: moving from 0 to 2 in [A,B,C] gives
            // [B,C,A].
            list.Insert(to, item);
            return list.ToArray();
        }
    }
}
