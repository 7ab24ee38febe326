/*
 * Describes one named parameter of an interactive fit: a string id, a rich-text display name, an
 * optional unit, an axis unit type and an optional list of wanted units. Four constructors cover
 * the combinations. Each one except the AxisUnitType overload sets the unit type to Regular, and
 * only the Unit[] overload sets the wanted units.
 */
using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.Plots
{
	public class InteractiveFitParameter
	{
        private string id;
        private RichTextString name;
        private Unit unit;
        private AxisUnitType unitType;
        private Unit[] wantedUnits;

        public InteractiveFitParameter(string id, RichTextString name)
		{
            this.id = id;
			this.name = name;
			// Without a unit argument the parameter has no unit, and Unit returns null.
			this.unit = null;
            this.unitType = AxisUnitType.Regular;
		}

		public InteractiveFitParameter(string id, RichTextString name, Unit unit)
		{
            this.id = id;
			this.name = name;
			this.unit = unit;
            this.unitType = AxisUnitType.Regular;
		}

        public InteractiveFitParameter(string id, RichTextString name, Unit unit, AxisUnitType unitType)
        {
            this.id = id;
            this.name = name;
            this.unit = unit;
            this.unitType = unitType;
        }

        public InteractiveFitParameter(string id, RichTextString name, Unit unit, Unit[] wantedUnits)
        {
            this.id = id;
            this.name = name;
            this.unit = unit;
            this.wantedUnits = wantedUnits;
            this.unitType = AxisUnitType.Regular;
        }


        public string Id
        {
            get { return id; }
        }

        public RichTextString Name
        {
            get { return name; }
        }

        public Unit Unit
        {
            get { return unit; }
        }

        /// <summary>
        /// Null unless the Unit[] constructor was used.
        /// </summary>
        public Unit[] WantedUnits
        {
            get { return wantedUnits; }
        }

        public AxisUnitType UnitType
        {
            get { return unitType; }
        }
    }
}
