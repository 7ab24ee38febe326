/*
 * Builds a tree that describes the object graph reachable from the given roots. AddRoot queues
 * each root, and EndMap drains a queue breadth-first. For each object, HandleObject first calls
 * the ProcessObject hook with the object's ancestors, then queues the object's reference-typed
 * fields or its one-dimensional array elements. Each object is visited once, compared by
 * reference, and it carries an immutable ComparableStack holding its path from a root.
 * InstanceMapper uses the hook to add one sized BuildNode per object under its parent's node, and
 * EndMap turns that tree into Child nodes.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;


namespace Branelor {
	public class ReflectionMapper<S> where S : class {
		/// <summary>
		/// Node of the intermediate tree. children keeps insertion order, while childHash finds a
		/// child by object identity. The string is the dotted label written to the output.
		/// </summary>
		protected class BuildNode {
			private object obj;
			private string str;
			internal long size;

			internal List<BuildNode> children = new List<BuildNode>();
			internal Dictionary<object, BuildNode> childHash
				= new Dictionary<object, BuildNode>(EqualityComparerInstance);

			internal BuildNode(object obj, string str, long size) {
				this.obj = obj;
				this.str = str;
				this.size = size;
			}

			internal string String {
				get { return this.str; }
			}

			/// <summary>
			/// A child whose object is already present is ignored, so the first node added for an
			/// object wins. A null object makes the dictionary throw, which is swallowed, so that
			/// child is not added.
			/// </summary>
			internal void AddSubNode(BuildNode child) {
				try {
					if(childHash.ContainsKey(child.obj))
						return;

					children.Add(child);
					childHash.Add(child.obj, child);
				} catch(Exception) {

				}
			}

			/// <summary>
			/// Looks the object up by identity through childHash. If the lookup misses or throws
			/// (for example on null), it falls back to a linear reference scan of children, and it
			/// returns null when nothing matches.
			/// </summary>
			internal BuildNode GetSubNode(object obj) {
				try {
					if(childHash.ContainsKey(obj)) return childHash[obj];
				} catch(Exception) {
					
				}

				for(int i = 0; i < children.Count; i++) {
					if(children[i].obj == obj)
						return children[i];
				}
				return null;
			}
		}

		/// <summary>
		/// Counts QueueObject calls that pass the null check, including boxed value types that are
		/// then dropped. Once it exceeds 1,000,000, nothing more is queued. BeginMap doesn't reset
		/// it, so the limit spans every map this instance makes.
		/// </summary>
		private int nQueuedObjects;

		/// <summary>
		/// Follows the path in stack from root, one child per element, so element 0 is a root
		/// object. EndMap processes a parent before the children it queued, so the nodes along the
		/// path normally exist already. Any missing step gets a placeholder node labelled "meh"
		/// with size 0.
		/// </summary>
		protected BuildNode GetNode(ComparableStack<S> stack) {
			BuildNode cur = root;

			for(int i = 0; i < stack.Count; i++) {
				S obj = stack[i];
				BuildNode b = cur.GetSubNode(obj);
				if(b == null) {
					b = new BuildNode(obj, "meh", 0);
					cur.AddSubNode(b);
				}
				cur = b;
			}

			return cur;
		}

		/// <summary>
		/// Keeps the text after the last '.'. A dot at position 0 is kept, because index must be
		/// above 0.
		/// </summary>
		protected string GetShortTypeName(Type type) {
			string name = type.Name;
			int index = name.LastIndexOf('.');
			if(index > 0) {
				return name.Substring(index + 1);
			} else {
				return name;
			}
		}

		/// <summary>
		/// Hook called once per visited object, before its children are queued. parentStack holds
		/// the object's ancestors from a root, and it is empty for a root itself.
		/// </summary>
		protected virtual void ProcessObject(ComparableStack<object> parentStack, object obj) {
		}

		/// <summary>
		/// Immutable path of objects. Push and Pop return new stacks and leave this one unchanged,
		/// so a stack held in the queue is never altered by later traversal.
		/// </summary>
		protected class ComparableStack<T> where T : class {
			private T[] objects;

			private int hashcode;

			internal ComparableStack()
				: this(new T[0]) {
			}

			internal ComparableStack(T obj)
				: this(new T[] { obj }) {
			}

			/// <summary>
			/// The hash is the sum of the element hashes, so it ignores order while Equals does
			/// not. Elements must be non-null here.
			/// </summary>
			private ComparableStack(T[] objects) {
				this.objects = objects;
				for(int i = 0; i < objects.Length; i++) {
					hashcode += objects[i].GetHashCode();
				}
			}

			public ComparableStack<T> Push(T obj) {
				T[] newObjs = new T[objects.Length + 1];
				Array.Copy(objects, newObjs, objects.Length);
				newObjs[objects.Length] = obj;
				return new ComparableStack<T>(newObjs);
			}

			/// <summary>
			/// Requires at least one element. HandleObject only pops stacks built by Push, which
			/// always hold at least one.
			/// </summary>
			public ComparableStack<T> Pop() {
				T[] newObjs = new T[objects.Length - 1];
				Array.Copy(objects, newObjs, objects.Length - 1);
				return new ComparableStack<T>(newObjs);
			}

			public Int32 Count {
				get { return objects.Length; }
			}

			public T this[Int32 index] {
				get { return objects[index]; }
			}

			/// <summary>
			/// Two stacks are equal when they hold the same objects, by reference, in the same
			/// order.
			/// </summary>
			public override bool Equals(object obj) {
				if(obj.GetType() != this.GetType())
					return false;
				ComparableStack<T> otherStack = (ComparableStack<T>) obj;
				if(otherStack.objects.Length != this.objects.Length)
					return false;
				for(int i = 0; i < objects.Length; i++) {
					if(objects[i] != otherStack.objects[i])
						return false;
				}
				return true;
			}

			public override int GetHashCode() {
				return hashcode;
			}
		}

		private Queue<ComparableStack<object>> queuedObjects
			= new Queue<ComparableStack<object>>();
		private Dictionary<object, object> handledObjects
			= new Dictionary<object, object>(new EqualityComparer());

		/// <summary>
		/// Compares by reference, so two distinct objects whose Equals says they are equal are
		/// still visited separately.
		/// </summary>
		private class EqualityComparer : IEqualityComparer<object> {
			#region IEqualityComparer<object> Members

			public bool Equals(object op1, object op2) {
				return op1 == op2;
			}

			public int GetHashCode(object op) {
				return op.GetHashCode();
			}

			#endregion
		}

		/// <summary>
		/// Drops nulls, anything past the cap, value types (including boxed array elements) and
		/// objects already seen. An object is marked seen when it is queued, not when it is
		/// processed, so an object reached twice before dequeueing is queued once.
		/// </summary>
		private void QueueObject(object obj, ComparableStack<object> parentStack) {
			if(obj == null)
				return;

			if(nQueuedObjects > 1000000)
				return;
			nQueuedObjects++;

			Type type = obj.GetType();
			if(type.IsPrimitive || type.IsValueType)
				return;

			if(handledObjects.ContainsKey(obj))
				return;

			ComparableStack<object> stack = parentStack.Push(obj);
			handledObjects.Add(obj, obj);
			queuedObjects.Enqueue(stack);
		}

		/// <summary>
		/// Walks up the base-type chain, because asking a type for its instance fields doesn't
		/// return private fields declared on its base classes.
		/// </summary>
		private static FieldInfo[] GetFields(Type type) {
			List<FieldInfo> list = new List<FieldInfo>();
			while(type != null) {
				MemberInfo[] minfo = type.FindMembers(MemberTypes.Field,
					BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
					null, null);
				for(int i = 0; i < minfo.Length; i++) {
					list.Add((FieldInfo) minfo[i]);
				}
				type = type.BaseType;
			}
			return list.ToArray();
		}

		/// <summary>
		/// stack ends with obj itself. Pop gives the ancestors passed to ProcessObject, while
		/// children are queued with the full stack so their path includes obj. Arrays whose rank is
		/// not 1 get neither element walking nor field handling.
		/// </summary>
		private void HandleObject(object obj, ComparableStack<object> stack) {
			ComparableStack<object> parentStack = stack.Pop();
			Type type = obj.GetType();
			ProcessObject(parentStack, obj);
			if(type.IsArray) {
				Array arr = (Array) obj;
				if(type.HasElementType && arr.Rank == 1) {
					int index = arr.GetLowerBound(0);
					int count = arr.GetUpperBound(0);
					for(int i = index; i <= count; i++) {
						object child = arr.GetValue(i);
						if(obj != null)
							QueueObject(child, stack);
					}
				}
			} else {
				// Value-typed fields are skipped before they are read, so structs are not walked
				// even when they contain references.
				FieldInfo[] infos = ReflectionMapper<S>.GetFields(type);
				foreach(FieldInfo info in infos) {
					Type type2 = info.FieldType;
					if(type2.IsPrimitive || type2.IsValueType)
						continue;
					object child = info.GetValue(obj);
					if(child != null)
						QueueObject(child, stack);
				}
			}
		}

		/// <summary>
		/// Starts a fresh map with a new root node, an empty visited set and an empty queue. Call
		/// it before AddRoot.
		/// </summary>
		public void BeginMap() {
			root = new BuildNode(null, "root", 0);
			handledObjects.Clear();
			queuedObjects.Clear();
		}

		public void AddRoot(object root) {
			QueueObject(root, new ComparableStack<object>());
		}

		/// <summary>
		/// Recurses depth-first, turning leaves into NamedLeaf and inner nodes into NamedNode.
		/// Every size gets 4 added, so a node of size 12 is written as 16.
		/// </summary>
		private static Child ConvertBuildNode(BuildNode node) {
			if(node.children.Count == 0)
				return new NamedLeaf(node.size + 4, node.String);
			Child[] childs = new Child[node.children.Count];
			for(int i = 0; i < node.children.Count; i++) {
				childs[i] = ConvertBuildNode(node.children[i]);
			}
			return new NamedNode(node.size + 4, childs, node.String);
		}

		private BuildNode root = new BuildNode(null, "root", 0);

		/// <summary>
		/// HandleObject enqueues children while the queue is being drained, so this loop runs
		/// breadth-first until the reachable graph or the cap is exhausted.
		/// </summary>
		public Child EndMap() {
			while(queuedObjects.Count > 0) {
				ComparableStack<object> stack = queuedObjects.Dequeue();
				object obj = stack[stack.Count - 1];
				this.HandleObject(obj, stack);
			}
			return ConvertBuildNode(root);
		}

		public void EndMap(string destFilename) {
			Child child = EndMap();
			NamedTree.WriteTree(child, destFilename);
		}

		/// <summary>
		/// Rough size estimate. A one-dimensional array costs its length times 8 for double, 1 for
		/// byte and 4 for any other element type, so double[10] gives 80 and string[10] gives 40.
		/// Multi-dimensional arrays give 4, and other objects give 4 per field found by GetFields.
		/// </summary>
		public long GetSizeOfObject(object obj) {
			Type type = obj.GetType();
			if(type.IsArray) {
				Array arr = (Array)obj;
				if(type.GetArrayRank() != 1)
					return 4;
				
				Type elemType = type.GetElementType();
				long baseSize = 4;
				if(elemType.IsPrimitive || elemType.IsValueType) {
					if(elemType == typeof(double))
						baseSize = 8;
					if(elemType == typeof(byte))
						baseSize = 1;
				}
				long res = baseSize * arr.GetLength(0);
				return res;
			}
			FieldInfo[] infos = GetFields(type);
			return infos.Length * 4;
		}

		private static readonly EqualityComparer EqualityComparerInstance
			= new EqualityComparer();
	}

	/// <summary>
	/// Labels each object with its parent's label plus its short type name. For example, a root of
	/// type Foo whose field holds a Bar gives the nodes "root.Foo" and "root.Foo.Bar".
	/// </summary>
	public class InstanceMapper : ReflectionMapper<Object> {
		protected override void ProcessObject(ComparableStack<object> parentStack, object obj) {
			long size = this.GetSizeOfObject(obj);
			BuildNode node = GetNode(parentStack);
			string str2 = GetShortTypeName(obj.GetType());
			BuildNode newNode = new BuildNode(obj, node.String + "." + str2, size);
			node.AddSubNode(newNode);
		}
	}
}
