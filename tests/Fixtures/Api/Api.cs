// An API with its old and new members side by side; each member tells which one ran.
namespace Ns
{
	public class Api
	{
		/// <summary>
		/// Old and new members give different values, so a test's output shows which one each call
		/// reached.
		/// </summary>
		public int oldCount = 1, newCount = 2;
		public string Log = "";
		public string OldName { get { return "old:" + Log; } set { Log = value; } }
		/// <summary>
		/// The setter appends !, so the output new:a! shows that both the setter and the getter
		/// were rewritten.
		/// </summary>
		public string NewName { get { return "new:" + Log; } set { Log = value + "!"; } }
		public string Label { get { return "label"; } }
		public static string Old(int x) { return "old" + x; }
		public static string New(int x) { return "new" + x; }
		public int Twice(int x) { return x; }
		public void Reset() { Log = "reset"; }
		public int Clear() { Log = "clear"; return 7; }
		public int Count() { return 1; }
		/// <summary>
		/// Returns a float where Count returns an int; after the replacement the caller gets 2,
		/// converted back to int.
		/// </summary>
		public float Measure() { return 2.5f; }
		/// <summary>
		/// Dropping argument 1 from Join(a, n, b) leaves Join(a, b). Dropping 0 and 2 from Pick(a,
		/// b, c) leaves Pick(b).
		/// </summary>
		public static string Join(string a, int n, string b) { return "old"; }
		public static string Join(string a, string b) { return a + b; }
		public static int Pick(int a, int b, int c) { return 0; }
		public static int Pick(int b) { return b; }
	}

	public static class Helpers
	{
		public static string New(int x) { return "helper" + x; }
		public static string Label { get { return "static label"; } }
		public static string Note { get; set; }
	}

	public static class ApiExtensions
	{
		/// <summary>
		/// Doubles its argument where the instance Twice returns x unchanged, so 6 rather than 3
		/// shows the extension ran.
		/// </summary>
		public static int Twice(this Api api, int x) { return 2 * x; }
	}

	public class Shape
	{
		public string Name { get { return "shape"; } }
		public string MoveTo(Board board, int at) { return "moved"; }
	}

	public class Board
	{
		public string Place(Shape shape, int at) { return "board places " + shape.Name + " at " + at; }
	}
}

namespace Old.Place
{
	public class Widget { public string Where() { return "old"; } }
}

namespace New.Place
{
	public class Widget { public string Where() { return "new"; } }
}
