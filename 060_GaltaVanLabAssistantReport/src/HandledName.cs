/*
 * Holds a name and an attached object either locally or, when linked, by forwarding every read and
 * write to another HandledName, so a chain of links resolves to its last unlinked element.
 * breakLink turns a linked instance back into a local one by copying the current values, unless
 * FreezeLink was called first.
 */
using System;

namespace GaltaVan.LabAssistant.Report
{
	public class HandledName
	{
		/// <summary>
		/// When non-null, every name and object accessor delegates here and the local fields are
		/// ignored.
		/// </summary>
		private HandledName link;
		private bool isLinkFrozen;

		private string name;
		private object associatedObject;
		#region internal constructors and linking

		internal HandledName( string name, NamingContext.Privacy contextPrivacy )
		{
			this.name = name;
		}

		internal HandledName( HandledName link, NamingContext.Privacy contextPrivacy )
		{
			this.link = link;
		}
		internal bool IsLinked
		{
			get{
				return link != null;
			}
		}

		internal void FreezeLink()
		{
			isLinkFrozen = true;
		}
		/// <summary>
		/// Throws once frozen; otherwise copies the values resolved through the whole chain before
		/// clearing the link.
		/// </summary>
		internal void breakLink()
		{
			if( isLinkFrozen )
				throw new ArgumentException( "Frozen link cannot be broken" );
			if( link != null ) {
				name = link.Name;
				associatedObject = link.getAssociatedObject();
			}
			link = null;
		}
		#endregion

		#region name

		public void setName( string newName )
		{
			if( link != null )
				link.setName( newName );
			else
				name = newName;
		}

		public string getName()
		{
			if( link != null )
				return link.getName();
			else
				return name;
		}

		public string Name { 
			get{
				if( link != null )
					return link.Name;
				else 
					return name;
						}
			set{ 
				if( link != null )
					link.Name = value;
				else 
					name = value;
						}
		}

		public void setAssociatedObject( object _object)
		{
			if( link != null )
				link.setAssociatedObject( _object );
			else
				associatedObject = _object;
		}

		public object getAssociatedObject()
		{
			if( link != null )
				return link.getAssociatedObject();
			else
				return associatedObject;
		}
		#endregion
	}
}
