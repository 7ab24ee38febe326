using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.UI {
	/// <summary>
	/// A control that ControlSubscriber fills from its data set values: marked undefined where the
	/// values have no common value, else set through the typed interface that matches them.
	/// </summary>
	public interface IPrimitiveValueSettable {
		void setUndefined(bool value);
	}

	public interface IIntegerValueSettable : IPrimitiveValueSettable {
		void setValue(int value);
	}

	public interface IFloatValueSettable : IPrimitiveValueSettable {
		void setValue(double value);
	}

	public interface IStringValueSettable : IPrimitiveValueSettable {
		void setValue(string value);
	}

	public interface IBooleanValueSettable : IPrimitiveValueSettable {
		void setValue(bool value);
	}

	/// <summary>A control that is made read-only where one of its values is.</summary>
	public interface IReadonlySettable {
		bool Readonly { set; }
	}

	/// <summary>A control that takes its values as they are, whatever their type.</summary>
	public interface IGenericMultiValueSettable {
		void SetValues(Value[] values);
	}
}
