// Stand-in for the add-on entry of the instrument maker's Tam4Common library (device software): the
// TAM4 server add-on initializes it first. There is no common TAM4 support to set up here.

public static class Tam4CommonAddOn
{
	public static void Initialize()
	{
	}
}
