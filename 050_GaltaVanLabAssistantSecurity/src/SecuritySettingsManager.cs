using System;
using System.Collections;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// A settings page that the security browser shows for one type of object: the editor
	/// control's type (with a parameterless constructor) and its place among the pages.
	/// </summary>
	public class SecuritySettingsEditorData
	{
		private Type editorType;
		private int priority;

		public SecuritySettingsEditorData(Type editorType, int priority)
		{
			this.editorType = editorType;
			this.priority = priority;
		}

		public Type EditorType
		{
			get { return editorType; }
		}

		public int Priority
		{
			get { return priority; }
		}
	}

	/// <summary>
	/// The settings pages that programs register for the types of access controlled objects, as
	/// the security browser asks for them by default.
	/// </summary>
	public sealed class SecuritySettingsManager
	{
		private static Hashtable editors = new Hashtable();
		private static DefaultFactory factory = new DefaultFactory();

		private SecuritySettingsManager()
		{
		}

		/// <summary>
		/// Adds a settings page for the objects of a type; a type may have several.
		/// </summary>
		public static void RegisterSettingsEditor(Guid objectTypeId, Type editorType, int priority)
		{
			lock(editors)
			{
				ArrayList typeEditors = (ArrayList)editors[objectTypeId];
				if(typeEditors == null)
				{
					typeEditors = new ArrayList();
					editors[objectTypeId] = typeEditors;
				}
				typeEditors.Add(new SecuritySettingsEditorData(editorType, priority));
			}
		}

		public static ISecuritySettingsEditorFactory DefaultSettingsEditorFactor
		{
			get { return factory; }
		}

		private sealed class DefaultFactory : ISecuritySettingsEditorFactory
		{
			public SecuritySettingsEditorData[] GetSettingsEditors(Guid objectTypeId)
			{
				lock(editors)
				{
					ArrayList typeEditors = (ArrayList)editors[objectTypeId];
					if(typeEditors == null)
						return new SecuritySettingsEditorData[0];
					return (SecuritySettingsEditorData[])typeEditors.ToArray(typeof(SecuritySettingsEditorData));
				}
			}
		}
	}
}
