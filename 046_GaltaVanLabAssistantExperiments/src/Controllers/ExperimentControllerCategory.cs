using System;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	/// <summary>
	/// A named category of experiment controllers, as the controller browser and the save dialog
	/// list them.
	/// </summary>
	public class ExperimentControllerCategory
	{
		private string name;
		private ExperimentControllerInfo[] controllers;

		public ExperimentControllerCategory(string name, ExperimentControllerInfo[] controllers)
		{
			this.name = name;
			this.controllers = controllers;
		}

		public string getName()
		{
			return name;
		}

		public ExperimentControllerInfo[] getControllers()
		{
			return controllers;
		}

		/// <summary>
		/// The category name, which a combo box shows for the item.
		/// </summary>
		public override string ToString()
		{
			return name;
		}
	}
}
