/*
 * Hands out integer slot indices from a fixed pool by chaining free slots through one list, where
 * each free entry holds the next free index.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SyroTix {
	class HandleList {
		int firstFree;
		List<int> freeList;

		public HandleList(int capacity) {
			freeList = new List<int>(capacity);
			// For capacity 3 the chain becomes 1, 2, -1.
			for (int c = 0; c < capacity - 1; c++)
				freeList.Add(c + 1);

			freeList.Add(-1);

			firstFree = 0;
		}

		public int Alloc() {
			if (firstFree == -1) {
				Debug.LogError("HandlesList is out of nodes.");
				return -1;
			}

			int node = firstFree;
			firstFree = freeList[node];

			// -2 marks the slot as taken (-1 ends the free chain); Dealloc checks for it.
			freeList[node] = -2;

			return node;
		}

		public void Dealloc(int node) {
			if (freeList[node] != -2) {
				Debug.LogError("Trying to free node " + node + ", but it's not allocated");
				return;
			}

			// The freed slot becomes the new head, so the next Alloc reuses it first.
			freeList[node] = firstFree;
			firstFree = node;
		}
	}
}
