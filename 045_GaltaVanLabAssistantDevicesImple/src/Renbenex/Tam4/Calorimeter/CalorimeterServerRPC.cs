/*
 * Maps a fixed set of named remote calls onto abstract methods that a derived class implements,
 * and lets that class send typed asynchronous calls back out. The constructor registers each local
 * function with a typed parameter signature and a small invoker object. Each invoker reads the
 * arguments from an ExtractBuffer in signature order and calls the matching abstract method on its
 * owner; synchronous invokers also append a result to an output BuildBuffer. Outgoing calls go the
 * other way: a public method fills a pooled BuildBuffer in signature order and sends it under the
 * index that registration returned.
 */
using GaltaVan;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// Abstract because the device work lives in the derived class: this class only registers
	/// signatures, decodes incoming arguments and encodes outgoing ones. A subclass overrides every
	/// abstract method and may call the public outgoing methods whenever it has data to report. The
	/// receiver socket passed in goes straight to RPCServer, so all transport handling stays in the
	/// base class.
	/// </summary>
	public abstract class CalorimeterServerRPC: RPCServer
	{
		/// <summary>
		/// The base RPCServer is built from the receiver first, and only then are the functions
		/// registered. So addFunction, buildBufferPool and sendAsynchronCall belong to a fully
		/// built base object before any of them are touched here.
		/// </summary>
		public CalorimeterServerRPC(GaltaVan.Com.Socket.ReceiverSocket receiver)
			: base(receiver)
		{
			// Registration runs inside the constructor, so all the index fields hold their
			// assigned values before any derived constructor body runs. An outgoing method called
			// before this line would send with index 0, the default value of an int field.
			registerFunctions();
		}

		/// <summary>
		/// Each string array lists parameters as type/name pairs, so the number of parameters is
		/// half the array length; readInfo's { "int16", "board" } declares one int16 parameter
		/// named board. The type names set the wire layout, and each invoker must read exactly
		/// those types in exactly that order. Changing a signature here means changing its invoker
		/// and abstract method together, or arguments will be decoded from the wrong bytes.
		/// </summary>
		private void registerFunctions()
		{
			// A synchronous local function also names its return type, here TStr. For example, a
			// call with board 3 makes readInfoInvoker read 3 with readInt16, call readInfo(3), and
			// append the returned string to the output buffer with appendString.
			addFunction(new RPC.SynchronLocalFunction("readInfo", "TStr", new string[] { "int16", "board" }, new readInfoInvoker(this), false));

			// Registered as synchronous even though its return type is void. Its invoker still
			// gets an output buffer but appends nothing to it.
			addFunction(new RPC.SynchronLocalFunction("writeInfo", "void", new string[] { "int16", "board", "TStr", "info" }, new writeInfoInvoker(this), false));

			addFunction(new RPC.SynchronLocalFunction("readType", "TStr", new string[] { "int16", "board" }, new readTypeInvoker(this), false));

			addFunction(new RPC.SynchronLocalFunction("writeType", "void", new string[] { "int16", "board", "TStr", "info" }, new writeTypeInvoker(this), false));

			// Three int16 arguments in the order board, offset, length. ReadAdditionalDataInvoker
			// reads them in that same order, so swapping two entries here without changing the
			// invoker would mix up offset and length.
			addFunction(new RPC.SynchronLocalFunction("ReadAdditionalData", "TStr", new string[] { "int16", "board", "int16", "offset", "int16", "length" }, new ReadAdditionalDataInvoker(this), false));

			// BeginAdditionalData, AddAdditionalData and EndAdditionalData are registered as three
			// separate asynchronous functions. Only Begin names a board and a length, so the later
			// calls rely on whatever state the derived class keeps from Begin.
			addFunction(new RPC.AsynchronLocalFunction("BeginAdditionalData", new string[] { "int16", "board", "int16", "length" }, new BeginAdditionalDataInvoker(this), false));

			// Carries just one TStr. It names no board and no offset, so where the string belongs
			// is decided entirely by the implementation of AddAdditionalData.
			addFunction(new RPC.AsynchronLocalFunction("AddAdditionalData", new string[] { "TStr", "str" }, new AddAdditionalDataInvoker(this), false));

			// The parameter array is empty, so the invoker reads nothing from the input buffer
			// before calling EndAdditionalData.
			addFunction(new RPC.AsynchronLocalFunction("EndAdditionalData", new string[] { }, new EndAdditionalDataInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetGreenFrontpanelLed", new string[] { "bool", "on" }, new SetGreenFrontpanelLedInvoker(this), false));

			// The last constructor argument is true here but false for many of the other
			// functions; its meaning comes from RPC.AsynchronLocalFunction. Keep each function's
			// value as it is when editing a signature.
			addFunction(new RPC.AsynchronLocalFunction("SetRegulationHeater", new string[] { "int16", "counterHeater", "int16", "regHeater", "int16", "calibrationHeater", "double", "counterPower" }, new SetRegulationHeaterInvoker(this), true));

			// The first parameter is named input on the wire. The invoker cannot use _input for it
			// because that name is already the buffer parameter, so it reads the value into
			// _input1.
			addFunction(new RPC.AsynchronLocalFunction("SetRegulationPID", new string[] { "int16", "input", "double", "p", "double", "i", "double", "d" }, new SetRegulationPIDInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetRegulationTarget", new string[] { "double", "target" }, new SetRegulationTargetInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetReportEnable", new string[] { "TStr", "name", "bool", "enable" }, new SetReportEnableInvoker(this), false));

			// The mask is declared uint16, so its invoker uses readUInt16 rather than readInt16.
			// The value still reaches SetHeaterMeasurementMask as an int.
			addFunction(new RPC.AsynchronLocalFunction("SetHeaterMeasurementMask", new string[] { "uint16", "mask" }, new SetHeaterMeasurementMaskInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetHeaterNegatedMeasurementMask", new string[] { "uint16", "mask" }, new SetHeaterNegatedMeasurementMaskInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetHeaterMeasurementSwitchDelay", new string[] { "uint16", "delay" }, new SetHeaterMeasurementSwitchDelayInvoker(this), false));

			// The method selector is uint16 while its three data values are doubles. The invoker
			// reads one unsigned 16-bit value and then three doubles, in that order.
			addFunction(new RPC.AsynchronLocalFunction("SetRegulationMethod", new string[] { "uint16", "method", "double", "data1", "double", "data2", "double", "data3" }, new SetRegulationMethodInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("SetRegulationQualityFilter", new string[] { "double", "tau", "double", "maxFilterTau" }, new SetRegulationQualityFilterInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("SetRegulationInputFilter", new string[] { "double", "tau" }, new SetRegulationInputFilterInvoker(this), false));

			// Mixes int16 and float: two int16 values, then minTau and maxTau as float. The
			// invoker uses readFloat for the last two, not readDouble, so the two widths must stay
			// in step.
			addFunction(new RPC.AsynchronLocalFunction("SetHeaterLaplaceTransform", new string[] { "int16", "laplaceTableLength", "int16", "heaterDelay", "float", "minTau", "float", "maxTau" }, new SetHeaterLaplaceTransformInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("SetLaplaceTiming", new string[] { "int16", "impulseLength", "int16", "regulationTimeOffset" }, new SetLaplaceTimingInvoker(this), true));

			// The array holds 22 strings, so there are eleven parameters: a startIndex, then
			// exactly ten floats. Any call carries ten values; the derived class decides how
			// startIndex places them.
			addFunction(new RPC.AsynchronLocalFunction("FloatDataLump", new string[] { "int16", "startIndex", "float", "data0","float", "data1","float", "data2","float", "data3","float", "data4","float", "data5","float", "data6","float", "data7","float", "data8","float", "data9" }, new FloatDataLumpInvoker(this), false));

			// A bool followed by three int16 values. SetHeaterConvolutionInvoker reads readBoolean
			// first and then three readInt16 calls.
			addFunction(new RPC.AsynchronLocalFunction("SetHeaterConvolution", new string[] { "bool", "overflow", "int16", "historyLength", "int16", "nonReducedHistory", "int16", "reductionHalfCount" }, new SetHeaterConvolutionInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetRegulationOffset", new string[] { "double", "offset" }, new SetRegulationOffsetInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetBrezenhamEnable", new string[] { "int16", "heater", "bool", "enable" }, new SetBrezenhamEnableInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetOffsetCompensation", new string[] { "double", "da" }, new SetOffsetCompensationInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("DisableOffsetCompensation", new string[] { }, new DisableOffsetCompensationInvoker(this), false));

			// Both arguments are doubles, in the order power, time. The invoker reads the first
			// into a local named counterPower, but it is passed as Calibrate's power argument.
			addFunction(new RPC.AsynchronLocalFunction("Calibrate", new string[] { "double","power", "double","time" }, new CalibrateInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("ResetIntegral", new string[] { }, new ResetIntegralInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("SetHeaterFeedbackMUX", new string[] { "uint16", "point", "bool", "negate" }, new SetHeaterFeedbackMUXInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("SetADCoefficients", new string[] { "double","adOffset", "double","uToP" }, new SetADCoefficientsInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("SetHeatflowCorrection", new string[] { "double","gain", "double","offset" }, new SetHeatflowCorrectionInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("SetSingleHeaterADConstants", new string[] { "int16", "indexHeater", "double", "uRefHeaterFeedback", "double", "rRefHeaterFeedback" }, new SetSingleHeaterADConstantsInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("SetHeaterDAConstants", new string[] { "int16", "heater", "double", "resistance", "double", "currentReference" }, new SetHeaterDAConstantsInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("SetHeaterGainAndOffset", new string[] { "int16", "heater", "double", "gain", "double", "offset" }, new SetHeaterGainAndOffsetInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("SetSwitchDelay", new string[] { "uint16", "switchDelayMS" }, new SetSwitchDelayInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetDifferentialMuxCode", new string[] { "uint16", "muxCode" }, new SetDifferentialMuxCodeInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetDifferentialMeasurement", new string[] { "bool", "useDifferentialMeasurement" }, new SetDifferentialMeasurementInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("EnableVeryLowGainAB", new string[] { "double", "veryLowADGain", "double", "veryLowADOffset" }, new EnableVeryLowGainABInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("DisableVeryLowGainAB", new string[] { }, new DisableVeryLowGainABInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetTwinAdGain", new string[] { "bool", "hiGain", "double", "gain", "double", "adAdditionalOffset" }, new SetTwinAdGainInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("SetRegulationOutputOverride", new string[] { "double", "regulationPower" }, new SetRegulationOutputOverrideInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetDAOutputOverride", new string[] { "int16", "heater", "double", "da" }, new SetDAOutputOverrideInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("SetLaplaceRegulationTimeConstant", new string[] { "double", "tau" }, new SetLaplaceRegulationTimeConstantInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetLaplaceRemainderPrediction", new string[] { "double", "tauRemainder", "double", "tauDifferential", "double", "predictionFraction" }, new SetLaplaceRemainderPredictionInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetLaplaceDebugPower", new string[] { "double", "power", "bool", "enable" }, new SetLaplaceDebugPowerInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("setCoolerDA", new string[] { "float", "value" }, new setCoolerDAInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("enableCoolerDA", new string[] { "bool", "enable" }, new enableCoolerDAInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("SetCoolerRegModeEnable", new string[] { "bool", "enable" }, new SetCoolerRegModeEnableInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetCoolerRegTiming", new string[] { "int16", "durationHeating", "int16", "durationWait", "int16", "numSamples" }, new SetCoolerRegTimingInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetCoolerDAZero", new string[] { "float", "daZero" }, new SetCoolerDAZeroInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetCoolerNearZeroDisable", new string[] { "bool", "useNearZeroDisable" }, new SetCoolerNearZeroDisableInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetCoolerRegDA", new string[] { "float", "daPeltier" }, new SetCoolerRegDAInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("Clear7568DA", new string[] { }, new Clear7568DAInvoker(this), true));

			// Here the heater is declared uint16, whereas SetHeaterGainAndOffset,
			// SetHeaterDAConstants and SetDAOutputOverride declare their heater as int16.
			// Set7849DAInvoker matches this by using readUInt16.
			addFunction(new RPC.AsynchronLocalFunction("Set7849DA", new string[] { "uint16", "heater", "double", "value" }, new Set7849DAInvoker(this), true));

			addFunction(new RPC.AsynchronLocalFunction("ResetAD", new string[] { "bool", "fullReset" }, new ResetADInvoker(this), true));

			// The only synchronous function with an int32 result. GetADRegisterInvoker appends the
			// returned int with appendInt32.
			addFunction(new RPC.SynchronLocalFunction("GetADRegister", "int32", new string[] { "int16", "board", "int16", "ic", "int16", "reg" }, new GetADRegisterInvoker(this), false));

			// The asynchronous counterpart to GetADRegister. It takes the same three int16 address
			// fields plus an int32 value, read with readInt32.
			addFunction(new RPC.AsynchronLocalFunction("SetADRegister", new string[] { "int16", "board", "int16", "ic", "int16", "reg", "int32", "val" }, new SetADRegisterInvoker(this), false));

			addFunction(new RPC.AsynchronLocalFunction("SetBitMux", new string[] { "int16", "value" }, new SetBitMuxInvoker(this), true));

			// Remote functions are registered with a null invoker, because nothing here handles
			// them on arrival: they are the calls this server sends out. The value returned by
			// addFunction is kept and later passed to sendAsynchronCall, so each outgoing method
			// depends on its own field being set here.
			indexTwinRaw = addFunction(new RPC.AsynchronRemoteFunction("TwinRaw", new string[] { "double","time", "double","ad", "double","power", "double","heat"  }, null));
			indexTwinSeparateRaw = addFunction(new RPC.AsynchronRemoteFunction("TwinSeparateRaw", new string[] { "double","time", "double","powerA", "double","powerB"  }, null));
			indexTwinHeaterFeedback = addFunction(new RPC.AsynchronRemoteFunction("TwinHeaterFeedback", new string[] { "double","time", "double","ad"  }, null));
			indexCalibrationData = addFunction(new RPC.AsynchronRemoteFunction("CalibrationData", new string[] { "double","time", "double","duration"  }, null));
			indexRegulation = addFunction(new RPC.AsynchronRemoteFunction("Regulation", new string[] { "double","time", "double","da", "double","outputPower", "double","pRegulationInput", "double","correctedFeedback"  }, null));
			indexRegulationPIDState = addFunction(new RPC.AsynchronRemoteFunction("RegulationPIDState", new string[] { "double","time", "double","p", "double","i", "double","d", "double","pOutput", "double","iOutput", "double","target"  }, null));
			indexRegulationQuality = addFunction(new RPC.AsynchronRemoteFunction("RegulationQuality", new string[] { "double","time", "double","mean", "double","stdDev", "double","errorGain"  }, null));
			// One double time followed by nine floats. HeaterMeasurement appends in exactly this
			// order, using appendDouble for time and appendFloat for the rest.
			indexHeaterMeasurement = addFunction(new RPC.AsynchronRemoteFunction("HeaterMeasurement", new string[] { "double","time", "float","uAInternal", "float","uAExternal", "float","uBInternal", "float","uBExternal", "float","uX", "float","iRefA", "float","iRefB", "float","iRefX", "float","uRef"  }, null));
			indexPeltierAD = addFunction(new RPC.AsynchronRemoteFunction("PeltierAD", new string[] { "double","time", "float","uPeltier"  }, null));
			indexPressureSensorAD = addFunction(new RPC.AsynchronRemoteFunction("PressureSensorAD", new string[] { "double","time", "float","uPressureSensor"  }, null));
			indexAmpoulePressureSensorAD = addFunction(new RPC.AsynchronRemoteFunction("AmpoulePressureSensorAD", new string[] { "double","time", "float","uAmpoulePressureSensor"  }, null));
			indexTwinHeaterOutput = addFunction(new RPC.AsynchronRemoteFunction("TwinHeaterOutput", new string[] { "double","time", "float","aOut", "float","bOut", "float","xOut"  }, null));
			// 42 strings give 21 parameters: a double time, then ten interleaved pairs pRaw0,
			// pHeat0 through pRaw9, pHeat9. The outgoing method appends raw and heat alternately
			// to match.
			indexCalibrationLump = addFunction(new RPC.AsynchronRemoteFunction("CalibrationLump", new string[] { "double","time", "float","pRaw0", "float","pHeat0", "float","pRaw1", "float","pHeat1", "float","pRaw2", "float","pHeat2", "float","pRaw3", "float","pHeat3", "float","pRaw4", "float","pHeat4", "float","pRaw5", "float","pHeat5", "float","pRaw6", "float","pHeat6", "float","pRaw7", "float","pHeat7", "float","pRaw8", "float","pHeat8", "float","pRaw9", "float","pHeat9"  }, null));
			indexLaplaceRegulation = addFunction(new RPC.AsynchronRemoteFunction("LaplaceRegulation", new string[] { "double","time", "double","pHeaterEst", "double","pRemainder", "double","pEstHeaterFuture"  }, null));
		}

		//
		// Remote procedure declarations in simpleType format
		//
		public abstract string readInfo( int board );
		/// <summary>
		/// These abstract methods are the targets of the invokers and receive arguments already
		/// decoded from the wire. Values declared int16 or uint16 in a signature arrive here as
		/// int. writeInfo receives the board first and the TStr second, as registered.
		/// </summary>
		public abstract void writeInfo( int board,string info );
		public abstract string readType( int board );
		public abstract void writeType( int board,string info );
		/// <summary>
		/// Called by a synchronous invoker. The string it returns is appended to the output buffer;
		/// no check is made on it before appendString.
		/// </summary>
		public abstract string ReadAdditionalData( int board,int offset,int length );
		/// <summary>
		/// Begins the three-call additional-data sequence; board and length are available only
		/// here. Nothing in this class enforces that Begin, Add and End arrive in that order.
		/// </summary>
		public abstract void BeginAdditionalData( int board,int length );
		/// <summary>
		/// Gets only the string. Any link to the board and length given to BeginAdditionalData must
		/// come from state the implementation keeps itself.
		/// </summary>
		public abstract void AddAdditionalData( string str );
		public abstract void EndAdditionalData(  );
		public abstract void SetGreenFrontpanelLed( bool on );
		public abstract void SetRegulationHeater( int counterHeater,int regHeater,int calibrationHeater,double counterPower );
		public abstract void SetRegulationPID( int input,double p,double i,double d );
		public abstract void SetRegulationTarget( double target );
		public abstract void SetReportEnable( string name,bool enable );
		/// <summary>
		/// The mask comes in as an unsigned 16-bit wire value read by readUInt16, so it is never
		/// negative when it reaches here, even though the parameter type is int.
		/// </summary>
		public abstract void SetHeaterMeasurementMask( int mask );
		public abstract void SetHeaterNegatedMeasurementMask( int mask );
		public abstract void SetHeaterMeasurementSwitchDelay( int delay );
		/// <summary>
		/// The method selector is a uint16 on the wire. data1 to data3 are passed through without
		/// any check; what they mean depends on method in the implementation.
		/// </summary>
		public abstract void SetRegulationMethod( int method,double data1,double data2,double data3 );
		public abstract void SetRegulationQualityFilter( double tau,double maxFilterTau );
		public abstract void SetRegulationInputFilter( double tau );
		public abstract void SetHeaterLaplaceTransform( int laplaceTableLength,int heaterDelay,float minTau,float maxTau );
		public abstract void SetLaplaceTiming( int impulseLength,int regulationTimeOffset );
		/// <summary>
		/// Receives the startIndex and ten floats in the order they were read. A caller with fewer
		/// than ten meaningful values still sends all ten, because the signature is fixed.
		/// </summary>
		public abstract void FloatDataLump( int startIndex,float data0,float data1,float data2,float data3,float data4,float data5,float data6,float data7,float data8,float data9 );
		public abstract void SetHeaterConvolution( bool overflow,int historyLength,int nonReducedHistory,int reductionHalfCount );
		public abstract void SetRegulationOffset( double offset );
		public abstract void SetBrezenhamEnable( int heater,bool enable );
		public abstract void SetOffsetCompensation( double da );
		public abstract void DisableOffsetCompensation(  );
		/// <summary>
		/// The first argument is the value sent as power. Both values are doubles, passed exactly
		/// as decoded.
		/// </summary>
		public abstract void Calibrate( double power,double time );
		public abstract void ResetIntegral(  );
		public abstract void SetHeaterFeedbackMUX( int point,bool negate );
		public abstract void SetADCoefficients( double adOffset,double uToP );
		public abstract void SetHeatflowCorrection( double gain,double offset );
		public abstract void SetSingleHeaterADConstants( int indexHeater,double uRefHeaterFeedback,double rRefHeaterFeedback );
		public abstract void SetHeaterDAConstants( int heater,double resistance,double currentReference );
		public abstract void SetHeaterGainAndOffset( int heater,double gain,double offset );
		public abstract void SetSwitchDelay( int switchDelayMS );
		public abstract void SetDifferentialMuxCode( int muxCode );
		public abstract void SetDifferentialMeasurement( bool useDifferentialMeasurement );
		public abstract void EnableVeryLowGainAB( double veryLowADGain,double veryLowADOffset );
		public abstract void DisableVeryLowGainAB(  );
		public abstract void SetTwinAdGain( bool hiGain,double gain,double adAdditionalOffset );
		public abstract void SetRegulationOutputOverride( double regulationPower );
		public abstract void SetDAOutputOverride( int heater,double da );
		public abstract void SetLaplaceRegulationTimeConstant( double tau );
		public abstract void SetLaplaceRemainderPrediction( double tauRemainder,double tauDifferential,double predictionFraction );
		public abstract void SetLaplaceDebugPower( double power,bool enable );
		public abstract void setCoolerDA( float value );
		public abstract void enableCoolerDA( bool enable );
		public abstract void SetCoolerRegModeEnable( bool enable );
		public abstract void SetCoolerRegTiming( int durationHeating,int durationWait,int numSamples );
		public abstract void SetCoolerDAZero( float daZero );
		public abstract void SetCoolerNearZeroDisable( bool useNearZeroDisable );
		public abstract void SetCoolerRegDA( float daPeltier );
		public abstract void Clear7568DA(  );
		/// <summary>
		/// The heater index arrives through readUInt16, unlike the int16 heater indexes of the
		/// other heater methods.
		/// </summary>
		public abstract void Set7849DA( int heater,double value );
		public abstract void ResetAD( bool fullReset );
		/// <summary>
		/// The returned int is written back with appendInt32. The board, ic and reg arguments
		/// arrive as int16 wire values, in that order.
		/// </summary>
		public abstract int GetADRegister( int board,int ic,int reg );
		/// <summary>
		/// val is read with readInt32, so the full 32-bit range is available. The three address
		/// fields are int16 as in GetADRegister.
		/// </summary>
		public abstract void SetADRegister( int board,int ic,int reg,int val );
		public abstract void SetBitMux( int value );

		//
		// Asynchron calback methods
		//
		public void TwinRaw( double time,double ad,double power,double heat )
		{
			// Each outgoing method follows the same pattern: take a buffer from buildBufferPool,
			// append the arguments in the registered order, send, then return the buffer.
			// Appending a field in a different order or width from the TwinRaw signature would
			// shift every later value for the receiver.
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendDouble( ad );
			output.appendDouble( power );
			output.appendDouble( heat );
			// indexTwinRaw is the value returned when TwinRaw was registered in the constructor.
			// For example, TwinRaw(12.5, 0.1, 2.0, 1.9) appends four doubles in that order and
			// sends them under that index.
			sendAsynchronCall(indexTwinRaw,output);
			// The buffer goes back to the pool right after the send. After that the pool may hand
			// it to another caller, so the buffer is not used again in this method.
			buildBufferPool.returnObjectSynchronized(output);
		}

		public void TwinSeparateRaw( double time,double powerA,double powerB )
		{
			// Three doubles, time then powerA then powerB, matching the TwinSeparateRaw signature;
			// the same get, append, send and return pattern as TwinRaw.
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendDouble( powerA );
			output.appendDouble( powerB );
			sendAsynchronCall(indexTwinSeparateRaw,output);
			buildBufferPool.returnObjectSynchronized(output);
		}

		public void TwinHeaterFeedback( double time,double ad )
		{
			// Only two doubles, time and ad, matching TwinHeaterFeedback's two-pair signature.
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendDouble( ad );
			sendAsynchronCall(indexTwinHeaterFeedback,output);
			buildBufferPool.returnObjectSynchronized(output);
		}

		public void CalibrationData( double time,double duration )
		{
			// The pair of doubles time and duration is sent under indexCalibrationData; the order
			// must match the CalibrationData registration.
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendDouble( duration );
			sendAsynchronCall(indexCalibrationData,output);
			buildBufferPool.returnObjectSynchronized(output);
		}

		public void Regulation( double time,double da,double outputPower,double pRegulationInput,double correctedFeedback )
		{
			// Five doubles sent in signature order: time, da, outputPower, pRegulationInput,
			// correctedFeedback.
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendDouble( da );
			output.appendDouble( outputPower );
			output.appendDouble( pRegulationInput );
			output.appendDouble( correctedFeedback );
			sendAsynchronCall(indexRegulation,output);
			buildBufferPool.returnObjectSynchronized(output);
		}

		public void RegulationPIDState( double time,double p,double i,double d,double pOutput,double iOutput,double target )
		{
			// Seven doubles. The p, i and d values come before pOutput, iOutput and target, as in
			// the RegulationPIDState signature.
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendDouble( p );
			output.appendDouble( i );
			output.appendDouble( d );
			output.appendDouble( pOutput );
			output.appendDouble( iOutput );
			output.appendDouble( target );
			sendAsynchronCall(indexRegulationPIDState,output);
			buildBufferPool.returnObjectSynchronized(output);
		}

		public void RegulationQuality( double time,double mean,double stdDev,double errorGain )
		{
			// Four doubles, time then mean, stdDev and errorGain, in the order of the
			// RegulationQuality registration.
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendDouble( mean );
			output.appendDouble( stdDev );
			output.appendDouble( errorGain );
			sendAsynchronCall(indexRegulationQuality,output);
			buildBufferPool.returnObjectSynchronized(output);
		}

		public void HeaterMeasurement( double time,float uAInternal,float uAExternal,float uBInternal,float uBExternal,float uX,float iRefA,float iRefB,float iRefX,float uRef )
		{
			// Here the parameters after time are already float, so they are appended with
			// appendFloat without any conversion. Only time is appended as a double.
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendFloat( uAInternal );
			output.appendFloat( uAExternal );
			output.appendFloat( uBInternal );
			output.appendFloat( uBExternal );
			output.appendFloat( uX );
			output.appendFloat( iRefA );
			output.appendFloat( iRefB );
			output.appendFloat( iRefX );
			output.appendFloat( uRef );
			sendAsynchronCall(indexHeaterMeasurement,output);
			buildBufferPool.returnObjectSynchronized(output);
		}

		public void PeltierAD( double time,float uPeltier )
		{
			// The pattern is a double time plus one float, as for PressureSensorAD and
			// AmpoulePressureSensorAD; each is sent under its own index.
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendFloat( uPeltier );
			sendAsynchronCall(indexPeltierAD,output);
			buildBufferPool.returnObjectSynchronized(output);
		}

		public void PressureSensorAD( double time,float uPressureSensor )
		{
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendFloat( uPressureSensor );
			sendAsynchronCall(indexPressureSensorAD,output);
			buildBufferPool.returnObjectSynchronized(output);
		}

		public void AmpoulePressureSensorAD( double time,float uAmpoulePressureSensor )
		{
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendFloat( uAmpoulePressureSensor );
			sendAsynchronCall(indexAmpoulePressureSensorAD,output);
			buildBufferPool.returnObjectSynchronized(output);
		}

		public void TwinHeaterOutput( double time,float aOut,float bOut,float xOut )
		{
			// A double time followed by three floats, aOut, bOut and xOut, matching
			// TwinHeaterOutput's float declarations.
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendFloat( aOut );
			output.appendFloat( bOut );
			output.appendFloat( xOut );
			sendAsynchronCall(indexTwinHeaterOutput,output);
			buildBufferPool.returnObjectSynchronized(output);
		}

		public void CalibrationLump( double time,float pRaw0,float pHeat0,float pRaw1,float pHeat1,float pRaw2,float pHeat2,float pRaw3,float pHeat3,float pRaw4,float pHeat4,float pRaw5,float pHeat5,float pRaw6,float pHeat6,float pRaw7,float pHeat7,float pRaw8,float pHeat8,float pRaw9,float pHeat9 )
		{
			// Appends time and then the ten raw/heat pairs alternately, 21 values in all.
			// Reordering these lines would send raw values where the receiver expects heat values.
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendFloat( pRaw0 );
			output.appendFloat( pHeat0 );
			output.appendFloat( pRaw1 );
			output.appendFloat( pHeat1 );
			output.appendFloat( pRaw2 );
			output.appendFloat( pHeat2 );
			output.appendFloat( pRaw3 );
			output.appendFloat( pHeat3 );
			output.appendFloat( pRaw4 );
			output.appendFloat( pHeat4 );
			output.appendFloat( pRaw5 );
			output.appendFloat( pHeat5 );
			output.appendFloat( pRaw6 );
			output.appendFloat( pHeat6 );
			output.appendFloat( pRaw7 );
			output.appendFloat( pHeat7 );
			output.appendFloat( pRaw8 );
			output.appendFloat( pHeat8 );
			output.appendFloat( pRaw9 );
			output.appendFloat( pHeat9 );
			sendAsynchronCall(indexCalibrationLump,output);
			buildBufferPool.returnObjectSynchronized(output);
		}

		public void LaplaceRegulation( double time,double pHeaterEst,double pRemainder,double pEstHeaterFuture )
		{
			// Four doubles, time then pHeaterEst, pRemainder and pEstHeaterFuture, sent under
			// indexLaplaceRegulation.
			BuildBuffer output=buildBufferPool.getBuildBufferSynchronized();
			output.appendDouble( time );
			output.appendDouble( pHeaterEst );
			output.appendDouble( pRemainder );
			output.appendDouble( pEstHeaterFuture );
			sendAsynchronCall(indexLaplaceRegulation,output);
			buildBufferPool.returnObjectSynchronized(output);
		}

		//
		// Asynchron call indexes
		//
		private int indexTwinRaw;
		/// <summary>
		/// Together with indexTwinRaw, these fields hold the indexes that addFunction returned for
		/// the outgoing functions. They are set only in registerFunctions and read only by the
		/// matching outgoing method.
		/// </summary>
		private int indexTwinSeparateRaw;
		private int indexTwinHeaterFeedback;
		private int indexCalibrationData;
		private int indexRegulation;
		private int indexRegulationPIDState;
		private int indexRegulationQuality;
		private int indexHeaterMeasurement;
		private int indexPeltierAD;
		private int indexPressureSensorAD;
		private int indexAmpoulePressureSensorAD;
		private int indexTwinHeaterOutput;
		private int indexCalibrationLump;
		private int indexLaplaceRegulation;

		//
		// Marshalling and demarshalling code
		//
		private sealed class readInfoInvoker: RPC.SynchronCallInvoker, RPC.Invoker {
			/// <summary>
			/// The invoker keeps a reference to the server that created it, so each decoded call is
			/// dispatched to that instance's overrides.
			/// </summary>
			private CalorimeterServerRPC owner;
			/// <summary>
			/// Built inside registerFunctions with this as the owner, so the invoker exists before
			/// any derived constructor body has run.
			/// </summary>
			internal readInfoInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			/// <summary>
			/// The synchronous invoke gets both buffers. It reads the int16 board, calls readInfo,
			/// and appends the returned string to output as the result.
			/// </summary>
			public void invoke( ExtractBuffer _input,BuildBuffer output ) {
				int _board=_input.readInt16();
				string s=owner.readInfo( _board );
				output.appendString( s );
			}
		}

		private sealed class writeInfoInvoker: RPC.SynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal writeInfoInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			/// <summary>
			/// Reads the board and then the string, in signature order. It appends nothing to
			/// output, because writeInfo returns void.
			/// </summary>
			public void invoke( ExtractBuffer _input,BuildBuffer output ) {
				int _board=_input.readInt16();
				string _info=_input.readString();
				owner.writeInfo( _board,_info );
			}
		}

		private sealed class readTypeInvoker: RPC.SynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal readTypeInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			/// <summary>
			/// Same shape as readInfoInvoker, but dispatches to readType.
			/// </summary>
			public void invoke( ExtractBuffer _input,BuildBuffer output ) {
				int _board=_input.readInt16();
				string s=owner.readType( _board );
				output.appendString( s );
			}
		}

		private sealed class writeTypeInvoker: RPC.SynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal writeTypeInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input,BuildBuffer output ) {
				int _board=_input.readInt16();
				string _info=_input.readString();
				owner.writeType( _board,_info );
			}
		}

		private sealed class ReadAdditionalDataInvoker: RPC.SynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal ReadAdditionalDataInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			/// <summary>
			/// Reads board, offset and length in that order, each with readInt16, then appends the
			/// returned string.
			/// </summary>
			public void invoke( ExtractBuffer _input,BuildBuffer output ) {
				int _board=_input.readInt16();
				int _offset=_input.readInt16();
				int _length=_input.readInt16();
				string s=owner.ReadAdditionalData( _board,_offset,_length );
				output.appendString( s );
			}
		}

		private sealed class BeginAdditionalDataInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal BeginAdditionalDataInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			/// <summary>
			/// The asynchronous invoke gets only the input buffer, so it has nowhere to put a
			/// result; it reads board and then length.
			/// </summary>
			public void invoke( ExtractBuffer _input ) {
				int _board=_input.readInt16();
				int _length=_input.readInt16();
				owner.BeginAdditionalData( _board,_length );
			}
		}

		private sealed class AddAdditionalDataInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal AddAdditionalDataInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// Reads exactly one string; this matches the single TStr parameter of
				// AddAdditionalData.
				string _str=_input.readString();
				owner.AddAdditionalData( _str );
			}
		}

		private sealed class EndAdditionalDataInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal EndAdditionalDataInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// Reads nothing from the input buffer, because the EndAdditionalData signature has
				// no parameters.
				owner.EndAdditionalData(  );
			}
		}

		private sealed class SetGreenFrontpanelLedInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetGreenFrontpanelLedInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The single bool argument is read with readBoolean.
				bool _on=_input.readBoolean();
				owner.SetGreenFrontpanelLed( _on );
			}
		}

		private sealed class SetRegulationHeaterInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetRegulationHeaterInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The three int16 heater values are read before the double, matching the
				// signature's order counterHeater, regHeater, calibrationHeater, counterPower.
				int counterHeater=_input.readInt16();
				int regHeater=_input.readInt16();
				int calibrationHeater=_input.readInt16();
				double _counterPower=_input.readDouble();
				owner.SetRegulationHeater( counterHeater,regHeater,calibrationHeater, _counterPower);
			}
		}

		private sealed class SetRegulationPIDInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetRegulationPIDInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// _input1 holds the signature's input parameter; the name _input is taken by the
				// buffer. It is read as int16 before the three doubles.
				int _input1=_input.readInt16();
				double _p=_input.readDouble();
				double _i=_input.readDouble();
				double _d=_input.readDouble();
				owner.SetRegulationPID( _input1,_p,_i,_d );
			}
		}

		private sealed class SetRegulationTargetInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetRegulationTargetInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				double _target=_input.readDouble();
				owner.SetRegulationTarget( _target );
			}
		}

		private sealed class SetReportEnableInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetReportEnableInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The string comes before the bool, as in the SetReportEnable signature.
				string _name=_input.readString();
				bool _enable=_input.readBoolean();
				owner.SetReportEnable( _name,_enable );
			}
		}

		private sealed class SetHeaterMeasurementMaskInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetHeaterMeasurementMaskInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// readUInt16 matches the uint16 mask declaration. Reading it with readInt16 would
				// be the same width but would turn high values negative.
				int _mask=_input.readUInt16();
				owner.SetHeaterMeasurementMask( _mask );
			}
		}

		private sealed class SetHeaterNegatedMeasurementMaskInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetHeaterNegatedMeasurementMaskInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				int _mask=_input.readUInt16();
				owner.SetHeaterNegatedMeasurementMask( _mask );
			}
		}

		private sealed class SetHeaterMeasurementSwitchDelayInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetHeaterMeasurementSwitchDelayInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The delay is also a uint16 on the wire, read the same way as the masks.
				int _delay=_input.readUInt16();
				owner.SetHeaterMeasurementSwitchDelay( _delay );
			}
		}

		private sealed class SetRegulationMethodInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetRegulationMethodInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The uint16 selector comes first, then three readDouble calls for data1 to data3.
				int _method=_input.readUInt16();
				double _data1=_input.readDouble();
				double _data2=_input.readDouble();
				double _data3=_input.readDouble();
				owner.SetRegulationMethod( _method,_data1,_data2,_data3 );
			}
		}

		private sealed class SetRegulationQualityFilterInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetRegulationQualityFilterInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// Two doubles in the order tau, maxFilterTau.
				double _tau=_input.readDouble();
				double _maxFilterTau=_input.readDouble();
				owner.SetRegulationQualityFilter( _tau,_maxFilterTau );
			}
		}

		private sealed class SetRegulationInputFilterInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetRegulationInputFilterInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				double _tau=_input.readDouble();
				owner.SetRegulationInputFilter( _tau );
			}
		}

		private sealed class SetHeaterLaplaceTransformInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetHeaterLaplaceTransformInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// Two int16 values and then two floats, read with readFloat to match the float
				// declarations of minTau and maxTau.
				int _laplaceTableLength=_input.readInt16();
				int _heaterDelay=_input.readInt16();
				float _minTau=_input.readFloat();
				float _maxTau=_input.readFloat();
				owner.SetHeaterLaplaceTransform( _laplaceTableLength,_heaterDelay,_minTau,_maxTau );
			}
		}

		private sealed class SetLaplaceTimingInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetLaplaceTimingInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// Both timing values are int16, read in the order impulseLength,
				// regulationTimeOffset.
				int _impulseLength=_input.readInt16();
				int _regulationTimeOffset=_input.readInt16();
				owner.SetLaplaceTiming( _impulseLength,_regulationTimeOffset );
			}
		}

		private sealed class FloatDataLumpInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal FloatDataLumpInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// Reads startIndex and then the ten floats one by one. Any change in the count
				// must also change the signature and the abstract method.
				int startIndex=_input.readInt16();
				float data0=_input.readFloat();
				float data1=_input.readFloat();
				float data2=_input.readFloat();
				float data3=_input.readFloat();
				float data4=_input.readFloat();
				float data5=_input.readFloat();
				float data6=_input.readFloat();
				float data7=_input.readFloat();
				float data8=_input.readFloat();
				float data9=_input.readFloat();
				owner.FloatDataLump( startIndex,data0,data1,data2,data3,data4,data5,data6,data7,data8,data9 );
			}
		}

		private sealed class SetHeaterConvolutionInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetHeaterConvolutionInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The bool comes first on the wire, then three int16 values, matching
				// SetHeaterConvolution's registration.
				bool overflow=_input.readBoolean();
				int _historyLength=_input.readInt16();
				int _nonReducedHistory=_input.readInt16();
				int _reductionHalfCount=_input.readInt16();
				owner.SetHeaterConvolution( overflow,_historyLength,_nonReducedHistory,_reductionHalfCount );
			}
		}

		private sealed class SetRegulationOffsetInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetRegulationOffsetInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				double _offset=_input.readDouble();
				owner.SetRegulationOffset( _offset );
			}
		}

		private sealed class SetBrezenhamEnableInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetBrezenhamEnableInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// heater is an int16 here, read before the bool enable.
				int heater=_input.readInt16();
				bool _enable=_input.readBoolean();
				owner.SetBrezenhamEnable( heater, _enable);
			}
		}

		private sealed class SetOffsetCompensationInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetOffsetCompensationInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				double _da=_input.readDouble();
				owner.SetOffsetCompensation( _da );
			}
		}

		private sealed class DisableOffsetCompensationInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal DisableOffsetCompensationInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			/// <summary>
			/// No arguments are read, matching the empty signature.
			/// </summary>
			public void invoke( ExtractBuffer _input ) {
				owner.DisableOffsetCompensation(  );
			}
		}

		private sealed class CalibrateInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal CalibrateInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The first double is held in counterPower but passed as Calibrate's power; then
				// time is read.
				double counterPower=_input.readDouble();
				double _time=_input.readDouble();
				owner.Calibrate( counterPower,_time );
			}
		}

		private sealed class ResetIntegralInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal ResetIntegralInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// An empty signature, so it calls ResetIntegral directly without reading from the
				// buffer.
				owner.ResetIntegral(  );
			}
		}

		private sealed class SetHeaterFeedbackMUXInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetHeaterFeedbackMUXInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The point is read with readUInt16 and negate with readBoolean, in the order of
				// the SetHeaterFeedbackMUX signature.
				int _point=_input.readUInt16();
				bool _negate=_input.readBoolean();
				owner.SetHeaterFeedbackMUX( _point, _negate);
			}
		}

		private sealed class SetADCoefficientsInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetADCoefficientsInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// Two doubles in the order adOffset, uToP.
				double _adOffset=_input.readDouble();
				double _uToP=_input.readDouble();
				owner.SetADCoefficients( _adOffset,_uToP );
			}
		}

		private sealed class SetHeatflowCorrectionInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetHeatflowCorrectionInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				double _gain=_input.readDouble();
				double _offset=_input.readDouble();
				owner.SetHeatflowCorrection( _gain,_offset );
			}
		}

		private sealed class SetSingleHeaterADConstantsInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetSingleHeaterADConstantsInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The heater index is int16 and comes before the two doubles.
				int indexHeater=_input.readInt16();
				double uRefHeaterFeedback=_input.readDouble();
				double rRefHeaterFeedback=_input.readDouble();
				owner.SetSingleHeaterADConstants( indexHeater,uRefHeaterFeedback,rRefHeaterFeedback );
			}
		}

		private sealed class SetHeaterDAConstantsInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetHeaterDAConstantsInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// Here the heater index is int16, unlike Set7849DA's uint16 heater.
				int _heater=_input.readInt16();
				double _resistance=_input.readDouble();
				double _currentReference=_input.readDouble();
				owner.SetHeaterDAConstants( _heater,_resistance,_currentReference );
			}
		}

		private sealed class SetHeaterGainAndOffsetInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetHeaterGainAndOffsetInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				int heater=_input.readInt16();
				double _gain=_input.readDouble();
				double _offset=_input.readDouble();
				owner.SetHeaterGainAndOffset( heater, _gain,_offset );
			}
		}

		private sealed class SetSwitchDelayInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetSwitchDelayInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The uint16 switchDelayMS is read with readUInt16, as in the other delay setter.
				int _switchDelayMS=_input.readUInt16();
				owner.SetSwitchDelay( _switchDelayMS );
			}
		}

		private sealed class SetDifferentialMuxCodeInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetDifferentialMuxCodeInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// muxCode is declared uint16, so it is read with readUInt16.
				int _muxCode=_input.readUInt16();
				owner.SetDifferentialMuxCode( _muxCode );
			}
		}

		private sealed class SetDifferentialMeasurementInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetDifferentialMeasurementInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				bool useDifferentialMeasurement=_input.readBoolean();
				owner.SetDifferentialMeasurement( useDifferentialMeasurement );
			}
		}

		private sealed class EnableVeryLowGainABInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal EnableVeryLowGainABInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// Reads the gain and then the offset, both doubles.
				double _veryLowADGain=_input.readDouble();
				double _veryLowADOffset=_input.readDouble();
				owner.EnableVeryLowGainAB( _veryLowADGain,_veryLowADOffset );
			}
		}

		private sealed class DisableVeryLowGainABInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal DisableVeryLowGainABInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// No arguments; it only forwards the call.
				owner.DisableVeryLowGainAB(  );
			}
		}

		private sealed class SetTwinAdGainInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetTwinAdGainInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The bool hiGain comes before the two doubles, as declared.
				bool hiGain=_input.readBoolean();
				double _gain=_input.readDouble();
				double _adAdditionalOffset=_input.readDouble();
				owner.SetTwinAdGain( hiGain,_gain,_adAdditionalOffset );
			}
		}

		private sealed class SetRegulationOutputOverrideInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetRegulationOutputOverrideInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				double _regulationPower=_input.readDouble();
				owner.SetRegulationOutputOverride( _regulationPower );
			}
		}

		private sealed class SetDAOutputOverrideInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetDAOutputOverrideInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The int16 heater comes first, then the double da.
				int heater=_input.readInt16();
				double _da=_input.readDouble();
				owner.SetDAOutputOverride( heater, _da);
			}
		}

		private sealed class SetLaplaceRegulationTimeConstantInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetLaplaceRegulationTimeConstantInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				double _tau=_input.readDouble();
				owner.SetLaplaceRegulationTimeConstant( _tau );
			}
		}

		private sealed class SetLaplaceRemainderPredictionInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetLaplaceRemainderPredictionInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// Three doubles in the order tauRemainder, tauDifferential, predictionFraction.
				double _tauRemainder=_input.readDouble();
				double _tauDifferential=_input.readDouble();
				double _predictionFraction=_input.readDouble();
				owner.SetLaplaceRemainderPrediction( _tauRemainder,_tauDifferential,_predictionFraction );
			}
		}

		private sealed class SetLaplaceDebugPowerInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetLaplaceDebugPowerInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				double _power=_input.readDouble();
				// The order is double then bool, the reverse of SetBrezenhamEnable's
				// number-then-bool layout. It follows the SetLaplaceDebugPower signature.
				bool _enable=_input.readBoolean();
				owner.SetLaplaceDebugPower( _power,_enable );
			}
		}

		private sealed class setCoolerDAInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal setCoolerDAInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// Reads a float, not a double, matching setCoolerDA's float parameter.
				float _value=_input.readFloat();
				owner.setCoolerDA( _value );
			}
		}

		private sealed class enableCoolerDAInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal enableCoolerDAInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				bool _enable=_input.readBoolean();
				owner.enableCoolerDA( _enable );
			}
		}

		private sealed class SetCoolerRegModeEnableInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetCoolerRegModeEnableInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				bool _enable=_input.readBoolean();
				owner.SetCoolerRegModeEnable( _enable );
			}
		}

		private sealed class SetCoolerRegTimingInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetCoolerRegTimingInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// Three int16 values for durationHeating, durationWait and numSamples, in that
				// order.
				int durationHeating=_input.readInt16();
				int durationWait=_input.readInt16();
				int _numSamples=_input.readInt16();
				owner.SetCoolerRegTiming( durationHeating,durationWait, _numSamples);
			}
		}

		private sealed class SetCoolerDAZeroInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetCoolerDAZeroInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// A float read, matching SetCoolerDAZero's float declaration.
				float _daZero=_input.readFloat();
				owner.SetCoolerDAZero( _daZero );
			}
		}

		private sealed class SetCoolerNearZeroDisableInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetCoolerNearZeroDisableInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				bool _useNearZeroDisable=_input.readBoolean();
				owner.SetCoolerNearZeroDisable( _useNearZeroDisable );
			}
		}

		private sealed class SetCoolerRegDAInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetCoolerRegDAInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// A float read, matching SetCoolerRegDA's float declaration.
				float _daPeltier=_input.readFloat();
				owner.SetCoolerRegDA( _daPeltier );
			}
		}

		private sealed class Clear7568DAInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal Clear7568DAInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// No arguments are read; the call goes straight to Clear7568DA.
				owner.Clear7568DA(  );
			}
		}

		private sealed class Set7849DAInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal Set7849DAInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// Reads the heater as uint16 and the value as double, as in the Set7849DA
				// signature.
				int _heater=_input.readUInt16();
				double _value=_input.readDouble();
				owner.Set7849DA( _heater,_value );
			}
		}

		private sealed class ResetADInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal ResetADInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The single bool is passed through as fullReset.
				bool _fullReset=_input.readBoolean();
				owner.ResetAD( _fullReset );
			}
		}

		private sealed class GetADRegisterInvoker: RPC.SynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal GetADRegisterInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input,BuildBuffer output ) {
				// Reads three int16 address values, calls GetADRegister, and appends the int32
				// result to output.
				int _board=_input.readInt16();
				int _ic=_input.readInt16();
				int _reg=_input.readInt16();
				int i=owner.GetADRegister( _board,_ic,_reg );
				output.appendInt32( i );
			}
		}

		private sealed class SetADRegisterInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetADRegisterInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				int _board=_input.readInt16();
				int _ic=_input.readInt16();
				int _reg=_input.readInt16();
				// val is the only int32 argument in the table and is read with readInt32 after the
				// three int16 values.
				int _val=_input.readInt32();
				owner.SetADRegister( _board,_ic,_reg,_val );
			}
		}

		private sealed class SetBitMuxInvoker: RPC.AsynchronCallInvoker, RPC.Invoker {
			private CalorimeterServerRPC owner;
			internal SetBitMuxInvoker(CalorimeterServerRPC owner) {
				this.owner=owner;
			}
			public void invoke( ExtractBuffer _input ) {
				// The value is read as int16, matching SetBitMux's registered signature.
				int _value=_input.readInt16();
				owner.SetBitMux( _value );
			}
		}
	}
}
