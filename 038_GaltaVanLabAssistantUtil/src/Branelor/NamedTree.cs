using System;


using GaltaVan.Util;

namespace Branelor {
	/// <summary>Base class for an element of a sized tree</summary>
	public class Child {
		private long size;

		protected Child(long size)
		{
			this.size = size;
		}

		public long Size
		{
			get
			{
				return size;
			}
		}
	}

	/// <summary>A tree element without children</summary>
	public class Leaf : Child {
		public Leaf(long size) : base(size)
		{
		}
	}

	/// <summary>A leaf that carries a name</summary>
	public class NamedLeaf : Leaf, INamedChild {
		private string name;

		internal NamedLeaf(long size, string name) : base(size)
		{
			this.name = name;
		}

		public string Name
		{
			get
			{
				return name;
			}
		}
	}

	/// <summary>A tree element with children, its size includes the size of all children</summary>
	public class Node : Child {
		private Child[] children;
		private long ownSize;

		/// <summary>
		/// A node's size is its own size plus the sizes of all its children, computed once at
		/// construction.
		/// </summary>
		public Node(long ownSize, Child[] children) : base(SumSizeOfChildren(children) + ownSize)
		{
			// The array is copied, so changing the caller's array later does not change the node.
			this.children = (Child[]) children.Clone();
			this.ownSize = ownSize;
		}

		private static long SumSizeOfChildren(Child[] children)
		{
			long sum = 0;
			for(int i = 0; i < children.Length; i++)
			{
				sum += children[i].Size;
			}
			return sum;
		}

		public long OwnSize
		{
			get
			{
				return ownSize;
			}
		}

		public int Count
		{
			get
			{
				return children.Length;
			}
		}

		public Child this[int index]
		{
			get
			{
				return children[index];
			}
		}
	}

	/// <summary>A node that carries a name</summary>
	public class NamedNode : Node, INamedChild {
		private string name;

		internal NamedNode(long size, Child[] children, string name) : base(size, children)
		{
			this.name = name;
		}

		public string Name
		{
			get
			{
				return name;
			}
		}
	}
	
	/// <summary>Represents  a named tree, mainly useful for memory managment</summary>
	/// <remarks>
	/// <para>The prupose of this class is to give an overview of which sub trees of memory 
	/// that occupy space and which have not been used for a while. This is achived with a tree
	/// structure of children that can be traceable back to a root, using successfull casting.
	/// The children in a tree structure is given a weight and name, as a result of using this
	/// information a user can get an indication of which memory structures that are generally 
	/// expendable (like a goldfish).  A require that this have a minimal impact on the memory 
	/// overhead and include possibility of using the actual labelling string for creation of
	/// the family tree.  Furhtermore, should the actual memory consuming structures, all
	/// the way up from some root, be delteable at once?  This mean no cleanup is needed,
	/// besides deleting a root.</para>
	/// </remarks>
	public class NamedTree {


		// Save
		private static void WriteChild(Child child, System.IO.BinaryWriter writer)
		{
			// Nodes are cast to NamedNode and leaves to NamedLeaf, so unnamed children throw
			// during saving.
			if(child is Node)
			{
				writer.Write((byte) 1);

				NamedNode node = (NamedNode)child;
				
				// A node stores its own size, while ReadChild passes that value back as the own
				// size, so child sizes are added again when reading.
				writer.Write(node.OwnSize);
				writer.Write(node.Name);
				writer.Write(node.Count);
				for(int i = 0; i < node.Count; i++)
				{
					WriteChild(node[i], writer);
				}
			}
			else
			{
				writer.Write((byte) 0);

				NamedLeaf leaf = (NamedLeaf) child;
				writer.Write(leaf.Size);
				writer.Write(leaf.Name);
			}

		}

		public static void WriteTree(Child root, System.IO.Stream destStream)
		{
			// Disposing the writer also closes destStream.
			using(System.IO.BinaryWriter writer = new System.IO.BinaryWriter(destStream))
			{
				WriteChild(root, writer);
			}
		}

		public static void WriteTree(Child root, string filename)
		{
			using(System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Create))
			{
				WriteTree(root, fs);
			}
		}

		// Load
		private static Child ReadChild(System.IO.BinaryReader reader)
		{

			// Leaf and node share a byte tag, size and name; only nodes follow with a child count
			// and the children.
			byte nodeCode = reader.ReadByte();
			long size = reader.ReadInt64();
			string name = reader.ReadString();
			if(nodeCode == 0)
			{
				return new NamedLeaf(size, name);
			}
			else
			{
				int count = reader.ReadInt32();
				Child[] children = new Child[count];
				for(int i = 0; i < children.Length; i++)
				{
					children[i] = ReadChild(reader);
				}
				return new NamedNode(size, children, name);
			}

		}

		/// <summary>Reads a tree from a stream</summary>
		/// <remarks>The stream is closed when the tree has been read</remarks>
		public static Child ReadTree(System.IO.Stream stream)
		{
			using(System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
			{
				return ReadChild(reader);
			}
		}
		
		public static Child ReadTree(string filename)
		{
			using(System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Open))
			{
				return ReadTree(fs);
			}
		}

		// Inner class
		/// <summary>A Path provider that uses the name children identified by the INamedChild interface, takes the name of highest size
		/// of those children that have a more than 1 child in the path, if multiple children names have the maximum length only one of</summary>
		/// <remarks>The class is actually kind of silly</remarks>
		public  class PathProvider : IPathProvider {
			public string GetPath(Child[] childSet)
			{
				// An empty set gives an empty path.
				if (childSet.Length == 0)
				{
					return "";
				}
		
				// Find biggest name
				int idConcatinate = -1;
				long sizeConcatinate = -1;
				for (int i = 0; i < childSet.Length; i ++)		
				{
					// Every child must implement INamedChild, since this cast throws otherwise.
					INamedChild namedChild = (INamedChild) childSet[i];
					long testSize = namedChild.Name.Length;
					if (testSize > sizeConcatinate)
					{
						sizeConcatinate = testSize;
						idConcatinate = i;
					}
				}

				INamedChild node = childSet[idConcatinate] as INamedChild;
				if (node == null)
				{
					return "";
				}

				string retVal = node.Name;
				// More than one child adds ", ..." after the longest name.
				if (childSet.Length > 1)
				{
					retVal += ", ...";
				}
				return retVal;
			}
		}
	}
}
