/*
 * Hands out small integer slot numbers and reuses them through a cycle of states: AcquireSlot
 * marks a slot InUse, CloseSlot marks it Closed, GetClosedSlots reports each Closed slot once and
 * marks it Reported, and CloseAll turns Reported slots back to Closed. All access to the list goes
 * through one lock.
 */
namespace App.Serialization {
	internal sealed class IteratorSlotPool {
		private static int InUse = 1;
		private static int Reported = 2;
		private static int Closed = 3;
		private WrappedList<int> slots;
		private object syncRoot = new object();
		public IteratorSlotPool() {
			slots = new WrappedList<int>();
		}
		public WrappedList<string> GetClosedSlots() {
			WrappedList<string> closed = new WrappedList<string>();
			lock (syncRoot) {
				for (int index = 0; index < slots.GetItemCount(); index++) {
					if (slots.GetItemAt(index) == Closed) {
						closed.Add(DataConvert.IntToString(index));
						slots.SetItemAt(index, Reported);
					}
				}
			}
			return closed;
		}
		public int AcquireSlot() {
			lock (syncRoot) {
				int slot = -1;
				// Only Closed slots are reused, lowest index first. With [InUse, Reported, Closed]
				// the call returns 2; with no Closed slot it appends a new one, returning 3 in
				// that case.
				for (int index = 0; index < slots.GetItemCount(); index++) {
					if (slots.GetItemAt(index) == Closed) {
						slot = index;
						break;
					}
				}
				if (slot < 0) {
					slots.Add(InUse);
					slot = slots.GetItemCount() - 1;
				} else {
					slots.SetItemAt(slot, InUse);
				}
				return slot;
			}
		}
		public void CloseSlot(int slot) {
			lock (syncRoot) {
				if (slot < 0 || slot >= slots.GetItemCount()) {
					throw MessageFormatter.CreateException("RSBIterator", "Should not happen.", new object[0]);
				}
				slots.SetItemAt(slot, Closed);
			}
		}
		public void CloseAll() {
			lock (syncRoot) {
				for (int index = 0; index < slots.GetItemCount(); index++) {
					if (slots.GetItemAt(index) == Reported) {
						slots.SetItemAt(index, Closed);
					}
				}
			}
		}
		public void Clear() {
			lock (syncRoot) {
				// Clear drops every state, InUse ones included, so numbering starts again at 0.
				slots = new WrappedList<int>();
			}
		}
	}
}
