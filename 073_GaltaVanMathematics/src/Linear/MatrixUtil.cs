namespace GaltaVan.Mathematics.Linear
{
	/// <summary>
	/// Matrix helpers that the dynamics files import with "using static"; they call none of them
	/// yet, so the class holds no members.
	/// </summary>
	public static class MatrixUtil
	{
	}
}
