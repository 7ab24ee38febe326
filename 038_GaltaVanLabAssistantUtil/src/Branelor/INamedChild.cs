/*
 * Contracts for exposing a name and for building a path from an array of children.
 */
using LysisClient.Core;

namespace Branelor {
	public interface INamedChild {
	    string Name { get; }
	}

	public interface IPathProvider {
		string GetPath(Child[] childSet);
	}
}
