namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
	/// <summary>
	/// Movement actions for the pump; the User values are separate members from the plain movement
	/// values. The accessory box and RPC pump units and the control form name the same actions
	/// under other names, which share their values.
	/// </summary>
	public enum LundPumpAction
	{
		None,
		FastForward,
		FastBackward,
		Forward,
		Backward,
		Dispense,
		UserForward,
		UserFastForward,
		UserBackward,
		UserFastBackward,
		ContinuousDispense,
		ValveMotion,
		NO_ACTION = None, FAST_FORWARD = FastForward, FAST_BACKWARD = FastBackward, SLOW_FORWARD = Forward,
		SLOW_BACKWARD = Backward, DISPENSE = Dispense, VALVE_MOTION = ValveMotion,
		MOTOR_FAST_FORWARD = UserFastForward, MOTOR_SLOW_FORWARD = UserForward,
		MOTOR_FAST_BACKWARD = UserFastBackward, MOTOR_SLOW_BACKWARD = UserBackward,
		SlowForward = Forward, SlowBackward = Backward, Dispensing = Dispense,
		AdvancingFast = FastForward, AdvancingSlow = Forward, RewindingFast = FastBackward, RewindingSlow = Backward,
		UserAdvancingFast = UserFastForward, UserAdvancingSlow = UserForward,
		UserRewindingFast = UserFastBackward, UserRewindingSlow = UserBackward,
		FastSamedir = UserFastBackward, SlowSamedir = UserBackward, FastOpposite = UserForward, SlowOpposite = UserFastForward
	}
}
