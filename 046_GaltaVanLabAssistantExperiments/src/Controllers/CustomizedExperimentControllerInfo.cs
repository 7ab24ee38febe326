/*
 * Presents an existing experiment controller description under a different name, description or
 * category, and adds a file path and a default data set. The three text properties fall back to
 * the wrapped description whenever their own value is null. Every other property is passed through
 * unchanged, so images, the initializer and the controller, form, viewer and cache types stay
 * those of the wrapped description.
 */
using System;
using System.Drawing;
using System.Resources;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	public sealed class CustomizedExperimentControllerInfo : ExperimentControllerInfo
	{
		/// <summary>
		/// The wrapped description; every pass-through getter reads it, so a null here makes those
		/// getters throw.
		/// </summary>
		ExperimentControllerInfo baseInfo;
		string name;
		string description;
		string category;
		DataSet defaultData;
		string filePath;

		public CustomizedExperimentControllerInfo(
			ExperimentControllerInfo baseInfo,
			string name,
			string description,
			string category,
			DataSet defaultData,
			string filePath)
		{
			this.baseInfo = baseInfo;
			this.name = name;
			this.description = description;
			this.category = category;
			this.defaultData = defaultData;
			this.filePath = filePath;
		}

		/// <summary>
		/// Only null falls back to the wrapped value, so an empty string passed to the constructor
		/// is returned as the name.
		/// </summary>
		public override string Name { get { return name == null ? baseInfo.Name : name; } }
		public override string Description { get { return description == null ? baseInfo.Description : description; } }
		public override string Category { get { return category == null ? baseInfo.Category : category; } }

		public override bool GeneratesMultipleResults { get { return baseInfo.GeneratesMultipleResults; } }
		public override Image LargeImage { get { return baseInfo.LargeImage; } }
		public override Image SmallImage { get { return baseInfo.SmallImage; } }
		public override ClientSideInitializer Initializer { get { return baseInfo.Initializer; } }
		public override Type ControllerFormClass { get { return baseInfo.ControllerFormClass; } }
		public override Type ControllerClass { get { return baseInfo.ControllerClass; } }
		public override Type MiniViewerClass { get { return baseInfo.MiniViewerClass; } }
		public override Type ClientCacheClass { get { return baseInfo.ClientCacheClass; } }

		/// <summary>
		/// Only stored and returned; nothing in this class reads the file path or the default data
		/// itself.
		/// </summary>
		public string FilePath { get { return filePath; } }
		public DataSet DefaultData { get { return defaultData; } }
	}
}
