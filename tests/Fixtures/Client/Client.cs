// A client compiled against the API's old members; the tests update it and call it.
using Ns;

namespace Client
{
	public static class Calls
	{
		/// <summary>
		/// A field of the moved type, so the move must reach field types as well as calls.
		/// </summary>
		static Old.Place.Widget kept;

		public static string Rename()
		{
			var api = new Api();
			api.OldName = "a";
			return Api.Old(1) + " " + api.OldName + " " + api.oldCount;
		}

		public static string Replace()
		{
			var api = new Api();
			api.OldName = "note";
			api.Reset();
			return Api.Old(2) + " " + api.Label + " " + api.Twice(3) + " " + api.Count() + " " + api.Log + " " + api.OldName;
		}

		public static string Retarget()
		{
			return new Shape().MoveTo(new Board(), 3);
		}

		public static string DropArguments()
		{
			// Expected after the signature changes: Join with a and b gives ab, and Pick(2) gives
			// 2, so ab2.
			return Api.Join("a", 1, "b") + Api.Pick(1, 2, 3);
		}

		public static string Move()
		{
			var widget = new Old.Place.Widget();
			kept = widget;
			return Where(kept);
		}

		/// <summary>
		/// Its parameter type is another reference to Old.Place.Widget that the move has to reach.
		/// </summary>
		static string Where(Old.Place.Widget widget)
		{
			return widget.Where();
		}
	}
}
