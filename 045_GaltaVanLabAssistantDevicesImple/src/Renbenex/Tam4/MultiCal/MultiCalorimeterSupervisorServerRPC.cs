namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
using System;
  using GaltaVan.LabAssistant.Devices.Com.Rpc;
  using static GaltaVan.LabAssistant.Devices.Com.Rpc.RPC;
  using GaltaVan.Com;
  
  /// <summary>
  /// Implements server side remote procedure calls (binding to MultiCalorimeterSupervisor on
  /// client)
  /// </summary>
  public abstract class MultiCalorimeterSupervisorServerRPC : RPCServer
  {
  /// <summary>
  /// Reads calorimeter information if the index of the calorimeter is valid
  /// </summary>
  /// <param name="indexCalorimeter">Index of calorimeter</param>
  /// <returns>string from AD board</returns>
  public abstract string readCalorimeterInfo(int indexCalorimeter);

  /// <summary>
  /// Writes calorimeter information if the index of the calorimeter is valid
  /// </summary>
  /// <param name="indexCalorimeter">(0..3) Index of calorimeter</param>
  /// <param name="info">calorimeter information</param>
  public abstract void writeCalorimeterInfo(int indexCalorimeter,string info);

    /// <summary>
    /// This command takes no parameters, so no calorimeter index is sent.
    /// </summary>
    public abstract void StartFullHeaterCalibration();

    public abstract void AbortHeaterCalibration();

    /// <summary>
  /// starts temperature dynamics calibration.
  /// Precondition: Heater is not active
  /// Sample sent for TestServer: C:"startTemperatureDynamicsCalibration",
  /// </summary>
  public abstract void startTemperatureDynamicsCalibration();

    /// <summary>
  /// stops temperature dynamics calibration
  /// Sample send for TestServer: C:"stopTemperatureDynamicsCalibration"
  /// </summary>
  public abstract void stopTemperatureDynamicsCalibration();

    /// <summary>
  /// Starts gain calibration. Only allowed, when all channels are disabled and no heater is
  /// active.
  /// If power counters are printed simultaneous with result counters, this might cause lethal 
  /// faults (optics detector overload, destructive damage of detector).
  /// Precondition: No other channel in same AD board is enabled or active
  /// </summary>
  /// <param name="indexCalorimeter">Index of the calorimeter which gain is to be
  /// calibrated</param>
  public abstract void startGainCalibration(int indexCalorimeter,bool bothSides, bool tweak);

    /// <summary>
  /// Stops current gain calibration
  /// </summary>
  public abstract void stopGainCalibration(int indexCalorimeter);

    /// <summary>
  /// Precondition: Battery is off, thermostatted, and for specific channels, heater is off, too.
  /// </summary>
  public abstract void StartStaticCalibration(int indexCalorimeter, int side, double power, double duration);

    /// <summary>
  /// Stops static calibration, if running
  /// </summary>
  public abstract void StopStaticCalibration(int indexCalorimeter);

  /// <summary>
  /// Returns the TAM4 device ID
  /// Sample answer for TestServer: S:"TestServer"
  /// </summary>
  /// <returns></returns>
  public abstract string GetIdDevice();

  /// <summary>
  /// Reverse lookup of the LabAssistant calorimeter index - that is the index of the corresponding
  /// product in the MultiCalorimeterSupervisor instance.
  /// span lookup and reverse lookup of calorimeter indices. The TAM hardware addresses
  /// calorimeters as index of the board to which the calorimeter is connected, plus
  /// index of the calorimeter on the AD board. Lab Assistant addresses calorimeters by
  /// unique indices (0..3). Depending on the way the calorimeters are connected, reverse
  /// lookup may be a complex task because of the way the calorimeters are physically
  /// contacted to the eight AD boards.
  /// </summary>
  /// <returns>(0..3) index of calorimeter in MultiCalorimeterSupervisor, or -1, if no lookup was
  /// possible (calorimeter is not connected and has been disabled)</returns>
  public abstract int ReverseLookupCalorimeter(int indexCalorimeter);

  /// <summary>
  /// Lookup the LabAssistant calorimeter index for a given combination of board index
  /// and calorimeter index on the board. If no lookup was possible, -1 is returned.
  /// span lookup and reverse lookup of calorimeter indices. The TAM hardware addresses
  /// calorimeters as index of the board to which the calorimeter is connected, plus
  /// index of the calorimeter on the AD board. Lab Assistant addresses calorimeters by
  /// unique indices (0..3). Depending on the way the calorimeters are connected, reverse
  /// lookup may be a complex task because of the way the calorimeters are physically
  /// contacted to the eight AD boards.
  /// </summary>
  /// <param name="indexRPC"></param>
  /// <param name="indexAd"></param>
  /// <returns>the LabAssistant index for the calorimeter</returns>
  public abstract int LookupCalorimeter(int indexRPC, int indexAd);

  /// <summary>
  /// Gets calorimeter enabled state
  /// </summary>
  /// <param name="indexCalorimeter">index of calorimeter</param>
  /// <returns>true, for the specified calorimeter, when the calorimeter has been defined found and enabled, else false</returns>
  public abstract bool GetCalorimeterEnabled(int indexCalorimeter);

  /// <summary>
  /// Gets enabled state for a specific calorimeter given by board and ad while
  /// the calorimeter will be lookup up to the lab assistant index - which in turn is
  /// connected with a server side command for setting the calorimeter's enabled property.
  /// </summary>
  /// <param name="indexRPC">index of RPC for board in reverse order (MultiCalorimeterSupervisor has the first RPC as RPC3)</param>
  /// <param name="indexAd">(1..4) index of AD calorimeter on board(as jumpered on the board)</param>
  /// <returns>true, for the specified calorimeter, when the calorimeter has been defined found and enabled, else false</returns>
  public abstract bool GetEnabled(int indexRPC, int indexAd);

  /// <summary>
  /// This command only goes to boards which haven't been assigned yet; if all boards
  /// already have been assigned, this command has no function.
  /// Hint for caller: Call this 4 times (3..0 which is BoardRPC number for -> AD#1..AD4) to 
  /// look up all calorimeters of the board
  /// Receives information which calorimeter is assigned from an AD board
  /// (callback for BoardRPC1 to BoardRPC4 respectively)
  /// </summary>
  /// <param name="indexBoard">Index of AD board: 0..3; -> to be changed: Creating mapping-Table for indizes of AD boards: 
  /// indizes gets sorted into BoardArray begining with Board01</param>
  /// <param name="indexAd">Index of calorimeter on AD board: 1..4</param>
  /// <param name="indexCalorimeter">Index of calorimeter in calorimeterArray: 0..3</param>
  public abstract void AssignCalorimeter(int indexBoard,int indexAd,int indexCalorimeter);

  /// <summary>
  /// Swaps calorimeter information of two calorimeters (also e.g. were (de)activated). 
  /// Preconditions for swapping: calorimeter must not be enabled, no heater or static calibration must be running, unless
  /// calIndexX are -1
  /// </summary>
  /// <param name="indexCalorimeter1">(0..3) Index 1 for the calorimeter to be swapped, or -1 if the physical calorimeter for indexCalorimeter1 is to be removed</param>
  /// <param name="indexCalorimeter2">(0..3) Index 2 for the calorimeter to be swapped, or -1 if the physical calorimeter for indexCalorimeter2is to be removed</param>
  public abstract void SwapCalorimeters(int indexCalorimeter1,int indexCalorimeter2);

  /// <summary>
  /// Precondition: Addresses an specific calorimeter by logical index, and logical index must not be -1, this function has no effect, when... 
  /// Sets a flag that the calorimeter for monitoring is activated.
  /// Only assigned channels (also related to monitoring calorimeters - these are the channels from the 6 AD boards) may be enabled.
  /// Sample for TestServer: "SetCalorimeterEnabled" "0" "true"
  /// </summary>
  /// <param name="indexCalorimeter">index of calorimeter</param>
  /// <param name="enabled">true: enable this channel</param>
  public abstract void SetCalorimeterEnabled(int indexCalorimeter,bool enabled);

  /// <summary>
  /// Sets measurement data for caloriemeters currently found and enabled depending on their counter setting
  /// </summary>
  /// <param name="indexCalorimeter">index of calorimeter</param>
  /// <param name="measurementType"></param>
  public abstract void setMeasurementType(int indexCalorimeter,int measurementType);

  /// <summary>
  /// The power value travels as a double after the int16 index.
  /// </summary>
  public abstract void setFeedbackCounterPower(int indexCalorimeter,double power);

  /// <summary>
  /// Sets the resistance and daSpan data from dataset
  /// </summary>
  /// <param name="indexCalorimeter">Index of calorimeter which is to be used from multicalorimeter</param>
  /// <param name="bSide">indicates which side should be configured: false -> measurement side (detector) (0..1</param>
  /// <param name="resistance">Current resistance (in Ohm)</param>
  /// <param name="daSpan">Current da-voltage (in V)</param>
  public abstract void setDAData(int indexCalorimeter,bool bSide,double resistance,double daSpan,double timeCalibration);

  /// <summary>
  /// Both flip flags travel as bools after the index, heater flag first.
  /// </summary>
  public abstract void setCalorimeterFlip(int indexCalorimeter,bool isHeaterABFlipped,bool isDetectorABFlipped);
  
  /// <summary>
  /// The procedure is the same currents and voltages until send to TAM4 device. 
  /// Calculation and constant overhead is done in Client-RPC.
  /// 
  /// Precondition: no heater, calibration, gain calibration, static calibration is active
  /// </summary>
  public abstract void setupInputAmplifier(int indexCalorimeter, float current, float voltage, bool updateDataset);

  /// <summary>
  /// Selects AD input.
  /// </summary>
  /// <param name="indexCalorimeter">Index of calorimeter to be manipulted (0..3)</param>
  /// <param name="input">Input to be selected: 0 = disconnected, 1 = detector, 2 = heater</param>
  public abstract void selectAdInput(int indexCalorimeter, int input);

  /// <summary>
  /// Sets the offset value: Sets the offset to a new value; the parameter relative selects relative 
  /// (true) or absolute (false) counting. 
  /// By settling the relative value, the active measured value of a calorimeter will turn to zero. 
  /// Setting absolute 0 
  /// will only change the origin of the axis.
  /// </summary>
  /// <param name="indexCalorimeter">Index of calorimeter, per calorimeter object</param>
  /// <param name="offset">new value for offset</param>
  /// <param name="relative">false: Use amplified deviation as basis -
  /// true: Calculate new offset on measured value and gain</param>
  public abstract void setOffset(int indexCalorimeter,double offset,bool relative);

  /// <summary>
  /// remark: if (measuredSignal == 0 || output == 0): function does nothing!
  /// Defines or calibrates gain by measurement: define gain, by measured value and output; 
  /// This calculates new gain and offset, afterwards resetting the offset to zero
  /// 
  /// Example: measurementSignal could be 5000 and setpoint (output) 3000 (no matter which
  /// unit for the signal); because formula is output=measured*gain + offset
  /// gain = (output)/(measured signal) ; 
  /// offset = 0
  /// 
  /// Experiments showed that 2.0,3.0 mV caused overflow and fault...  
  /// I suggest at least 50% more (according to new pre-amp scheme)
  /// Else amplifier fails or display gets wrong values:
  /// #VERRECHNUNG#
  /// #NEGATIVUeBERLAUF#
  /// #POSITIVUeBERLAUF#
  /// </summary>
  /// <param name="measuredSignal">(in mV)</param>
  /// <param name="output"></param>
  public abstract void defineGain(int indexCalorimeter,double measuredSignal,double output);

  /// <summary>
  /// remark: if (signal <= 0.0): signal will be set to 0.1 before updating filters!
  /// Sets the global low-pass filter time constant
  /// </summary>
  /// <param name="timeConstant"></param>
  public abstract void setFilter(double timeConstant);

  /// <summary>
  /// Precondition: At least one calorimeter enabled with valid counter settings
  /// This function executes calorimeter power counters measurement and returns the mean
  /// power output of all calorimeters which are selected by the mask parameter in
  /// mW - this example illustrates how to select calorimeters 0, 1, 5 and 7:
  ///
  /// long mask = (0x01L << 0) | (0x01L << 1) | (0x01L << 5) | (0x01 << 7);
  /// double power = supervisor.getHeaterOutput(mask)
  /// </summary>
  /// <param name="mask">A bit mask for the calorimeters to be measured</param>
  /// <returns>final heater output in mW</returns>
  public abstract double getHeaterOutput(long mask);

  /// <summary>
  /// Uploads calibration data to flash
  /// </summary>
  /// <param name="indexCalorimeter"></param>
  public abstract void uploadCalibrationDataToFlash(int indexCalorimeter);

  /// <summary>
  /// Downloads calibration data from flash
  /// </summary>
  /// <param name="indexCalorimeter"></param>
  public abstract void downloadCalibrationDataFromFlash(int indexCalorimeter);

  /// <summary>
  /// Var for OutputPowerSet
  /// </summary>
  int indexOutputPowerSet;

  /// <summary>
  /// See specification for parameter contents
  /// </summary>
  /// <param name="time"></param>
  /// <param name="indexCalorimeter"></param>
  /// <param name="bHeater"></param>
  /// <param name="value"></param>
  public  void OutputPowerSet(double time, int indexCalorimeter, 
    bool bHeater, int value)
  {
    // The buffer comes from a shared pool and goes back once the call has been queued. It must not
    // be touched after returnObjectSynchronized, and every path out of the method has to return
    // it.
    BuildBuffer buffer = buildBufferPool.getBuildBufferSynchronized();
    // The append order must stay time, indexCalorimeter, bHeater, value, matching the registered
    // signature.
    buffer.appendDouble(time);
    // The index is written as int16, so values outside the int16 range cannot be carried
    // unchanged.
    buffer.appendInt16(indexCalorimeter);
    buffer.appendBoolean(bHeater);
    // The value is also sent as int16, as the registered signature declares.
    buffer.appendInt16(value);
    sendAsynchronCall(indexOutputPowerSet,buffer);
    buildBufferPool.returnObjectSynchronized(buffer);
  }
  
  /// <summary>
  /// Var for AdCalibrationDone
  /// </summary>
  int indexAdCalibrationDone;

  /// <summary>
  /// See specification for parameter contents
  /// </summary>
  /// <param name="indexAd"></param>
  public  void AdCalibrationDone(int indexAd)
  {
    // The buffer is taken from the pool and returned after the send, in the same pattern as
    // OutputPowerSet.
    BuildBuffer buffer = buildBufferPool.getBuildBufferSynchronized();
    // indexAd is the only payload and is sent as int16.
    buffer.appendInt16(indexAd);
    sendAsynchronCall(indexAdCalibrationDone,buffer);
    buildBufferPool.returnObjectSynchronized(buffer);
  }
  
  /// <summary>
  /// Var for StaticCalibrationDone
  /// </summary>
  int indexStaticCalibrationDone;

  /// <summary>
  /// See specification for parameter contents from the firmware
  /// </summary>
  /// <param name="indexCalorimeter"></param>
  /// <param name="duration"></param>
  /// <param name="energy"></param>
  public  void StaticCalibrationDone(int indexCalorimeter, 
    double duration, double energy)
  {
    // The payload order must match the StaticCalibrationDone registration: int16, double, double.
    BuildBuffer buffer = buildBufferPool.getBuildBufferSynchronized();
    buffer.appendInt16(indexCalorimeter);
    buffer.appendDouble(duration);
    buffer.appendDouble(energy);
    sendAsynchronCall(indexStaticCalibrationDone,buffer);
    buildBufferPool.returnObjectSynchronized(buffer);
  }
  
  /// <summary>
  /// Var for OnCalorimeterAssign
  /// </summary>
  int indexOnCalorimeterAssign;

  /// <summary>
  /// See specification for parameter contents
  /// </summary>
  /// <param name="indexCalorimeter"></param>
  /// <param name="indexBoard"></param>
  /// <param name="indexAd"></param>
  public  void OnCalorimeterAssign(int indexCalorimeter, int indexBoard, 
    int indexAd)
  {
    // The order calorimeter, board, AD differs from AssignCalorimeter's parameter order (board,
    // AD, calorimeter). Keep this order, because the registration declares it.
    BuildBuffer buffer = buildBufferPool.getBuildBufferSynchronized();
    buffer.appendInt16(indexCalorimeter);
    buffer.appendInt16(indexBoard);
    buffer.appendInt16(indexAd);
    sendAsynchronCall(indexOnCalorimeterAssign,buffer);
    buildBufferPool.returnObjectSynchronized(buffer);
  }
  
  /// <summary>
  /// Var for onOffsetChanged
  /// </summary>
  int indexonOffsetChanged;

  /// <summary>
  /// See specification for parameter contents
  /// </summary>
  /// <param name="indexCalorimeter"></param>
  /// <param name="time"></param>
  /// <param name="newOffset"></param>
  /// <param name="oldOffset"></param>
  public  void onOffsetChanged(int indexCalorimeter, double time, 
    double newOffset, double oldOffset)
  {
    // The payload must be written as int16 then three doubles, in the registered order: time,
    // newOffset, oldOffset.
    BuildBuffer buffer = buildBufferPool.getBuildBufferSynchronized();
    buffer.appendInt16(indexCalorimeter);
    buffer.appendDouble(time);
    buffer.appendDouble(newOffset);
    buffer.appendDouble(oldOffset);
    sendAsynchronCall(indexonOffsetChanged,buffer);
    buildBufferPool.returnObjectSynchronized(buffer);
  }
  
  /// <summary>
  /// Var for onGainAndOffsetChanged
  /// </summary>
  int indexonGainAndOffsetChanged;

  /// <summary>
  /// See specification for parameter contents
  /// </summary>
  /// <param name="indexCalorimeter"></param>
  /// <param name="time"></param>
  /// <param name="newGain"></param>
  /// <param name="newOffset"></param>
  /// <param name="oldGain"></param>
  /// <param name="oldOffset"></param>
  public  void onGainAndOffsetChanged(int indexCalorimeter, double time, 
    double newGain, double newOffset, double oldGain, double oldOffset)
  {
    // The client reads one int16 followed by five doubles. The new gain and offset come before the
    // old pair.
    BuildBuffer buffer = buildBufferPool.getBuildBufferSynchronized();
    buffer.appendInt16(indexCalorimeter);
    buffer.appendDouble(time);
    buffer.appendDouble(newGain);
    buffer.appendDouble(newOffset);
    buffer.appendDouble(oldGain);
    buffer.appendDouble(oldOffset);
    sendAsynchronCall(indexonGainAndOffsetChanged,buffer);
    buildBufferPool.returnObjectSynchronized(buffer);
  }

  /// <summary>
  /// Var for onUploadToFlash
  /// </summary>
  int indexonUploadToFlash;

  /// <summary>
  /// This event is sent after uploading calibration data to flash one a specific calorimeter has been completely finished.
  /// </summary>
  /// <param name="indexCalorimeter"></param>
  /// <param name="succeeded"></param>
  /// <param name="message"></param>
  public  void onUploadToFlash(int indexCalorimeter, bool succeeded, 
    string message)
  {
    // The message is sent as TStr, after the bool success flag.
    BuildBuffer buffer = buildBufferPool.getBuildBufferSynchronized();
    buffer.appendInt16(indexCalorimeter);
    buffer.appendBoolean(succeeded);
    buffer.appendString(message);
    sendAsynchronCall(indexonUploadToFlash,buffer);
    buildBufferPool.returnObjectSynchronized(buffer);
  }
  
  /// <summary>
  /// Var for onDownloadFromFlash
  /// </summary>
  int indexonDownloadFromFlash;

  /// <summary>
  /// This event is sent after downloading calibration data from flash one a specific calorimeter has been completely finished.
  /// </summary>
  /// <param name="indexCalorimeter"></param>
  /// <param name="succeeded"></param>
  /// <param name="message"></param>
  public  void onDownloadFromFlash(int indexCalorimeter, bool succeeded, 
    string message)
  {
    // The layout is the same as onUploadToFlash: index, success flag, message.
    BuildBuffer buffer = buildBufferPool.getBuildBufferSynchronized();
    buffer.appendInt16(indexCalorimeter);
    buffer.appendBoolean(succeeded);
    buffer.appendString(message);
    sendAsynchronCall(indexonDownloadFromFlash,buffer);
    buildBufferPool.returnObjectSynchronized(buffer);
  }

  /// <summary>
  /// Constructor
  /// </summary>
    public MultiCalorimeterSupervisorServerRPC(GaltaVan.Com.Socket.ReceiverSocket receiver) : base(receiver)
    {
      // Registration runs in the base-class constructor chain, before any derived constructor body
      // has run. An invoker that arrives early calls the abstract methods on a derived object
      // whose own fields are not yet initialised.
      registerFunctions();
    }

    /// <summary>
    /// Registers the functions
    /// </summary>
    private void registerFunctions()
    {
      // Each local function is registered as a name, then a type/name string pair for every
      // parameter, then an invoker. The invoker reads the parameters in the listed order, and the
      // client sends them by name, so a renamed entry breaks the binding on the client.
      addFunction(new SynchronLocalFunction("readCalorimeterInfo","TStr",
        new string[]{"int16","indexCalorimeter"},new readCalorimeterInfoInvoker(this), false));
      addFunction(new AsynchronLocalFunction("writeCalorimeterInfo",
        new string[]{"int16","indexCalorimeter","TStr","info"},new writeCalorimeterInfoInvoker(this), false));
      addFunction(new AsynchronLocalFunction("StartFullHeaterCalibration",
        new string[]{},new StartFullHeaterCalibrationInvoker(this), false));
      addFunction(new AsynchronLocalFunction("AbortHeaterCalibration",
        new string[]{},new AbortHeaterCalibrationInvoker(this), false));
      addFunction(new AsynchronLocalFunction("startTemperatureDynamicsCalibration",
        new string[]{},new startTemperatureDynamicsCalibrationInvoker(this), false));
      addFunction(new AsynchronLocalFunction("stopTemperatureDynamicsCalibration",
        new string[]{},new stopTemperatureDynamicsCalibrationInvoker(this), false));
      addFunction(new AsynchronLocalFunction("startGainCalibration",
        new string[]{"int16","indexCalorimeter","bool","bothSides","bool","tweak"},new startGainCalibrationInvoker(this), false));
      addFunction(new AsynchronLocalFunction("stopGainCalibration",
        new string[]{"int16","indexCalorimeter"},new stopGainCalibrationInvoker(this), false));
      addFunction(new AsynchronLocalFunction("StartStaticCalibration",
        new string[]{"int16","indexCalorimeter","int16","side","double","power","double","duration"},new StartStaticCalibrationInvoker(this), false));
      addFunction(new AsynchronLocalFunction("StopStaticCalibration",
        new string[]{"int16","indexCalorimeter"},new StopStaticCalibrationInvoker(this), false));
      addFunction(new SynchronLocalFunction("GetIdDevice","TStr",
        new string[]{},new GetIdDeviceInvoker(this), false));
      addFunction(new SynchronLocalFunction("ReverseLookupCalorimeter","int32",
        new string[]{"int16","indexCalorimeter"},new ReverseLookupCalorimeterInvoker(this), false));
      // LookupCalorimeter answers as "int16" and ReverseLookupCalorimeter answers as "int32". Each
      // invoker's append call has to match its declared type, or the client reads the wrong number
      // of bytes.
      addFunction(new SynchronLocalFunction("LookupCalorimeter","int16",
        new string[]{"int16","indexRPC","int16","indexAd"},new LookupCalorimeterInvoker(this), false));
      addFunction(new SynchronLocalFunction("GetCalorimeterEnabled","bool",
        new string[]{"int16","indexCalorimeter"},new GetCalorimeterEnabledInvoker(this), false));
      addFunction(new SynchronLocalFunction("GetEnabled","bool",
        new string[]{"int16","indexRPC","int16","indexAd"},new GetEnabledInvoker(this), false));
      // AssignCalorimeter is synchronous with return type "void", so its invoker writes nothing to
      // the output. The client still waits until the assignment has run, which lets the caller
      // make its four calls for a board in sequence.
      addFunction(new SynchronLocalFunction("AssignCalorimeter","void",
        new string[]{"int16","indexBoard","int16","indexAd","int16","indexCalorimeter"},new AssignCalorimeterInvoker(this), false));
      addFunction(new AsynchronLocalFunction("SwapCalorimeters",
        new string[]{"int16","indexCalorimeter1","int16","indexCalorimeter2"},new SwapCalorimetersInvoker(this), false));
      addFunction(new AsynchronLocalFunction("SetCalorimeterEnabled",
        new string[]{"int16","indexCalorimeter","bool","enabled"},new SetCalorimeterEnabledInvoker(this), false));
      addFunction(new AsynchronLocalFunction("setMeasurementType",
        new string[]{"int16","indexCalorimeter","int16","measurementType"},new setMeasurementTypeInvoker(this), false));
      addFunction(new AsynchronLocalFunction("setFeedbackCounterPower",
        new string[]{"int16","indexCalorimeter","double","power"},new setFeedbackCounterPowerInvoker(this), false));
      addFunction(new AsynchronLocalFunction("setDAData",
        new string[]{"int16","indexCalorimeter","bool","bSide","double","resistance","double","daSpan","double","timeCalibration"},new setDADataInvoker(this), false));
      addFunction(new AsynchronLocalFunction("setCalorimeterFlip",
        new string[]{"int16","indexCalorimeter","bool","isHeaterABFlipped","bool","isDetectorABFlipped"},new setCalorimeterFlipInvoker(this), false));
      addFunction(new AsynchronLocalFunction("setupInputAmplifier",
        new string[]{"int16","indexCalorimeter","float","current","float","voltage","bool","updateDataset"},new setupInputAmplifierInvoker(this), false));
      addFunction(new AsynchronLocalFunction("selectAdInput",
        new string[]{"int16","indexCalorimeter","int16","input"},new selectAdInputInvoker(this), false));
      addFunction(new AsynchronLocalFunction("setOffset",
        new string[]{"int16","indexCalorimeter","double","offset","bool","relative"},new setOffsetInvoker(this), false));
      addFunction(new AsynchronLocalFunction("defineGain",
        new string[]{"int16","indexCalorimeter","double","measuredSignal","double","output"},new defineGainInvoker(this), false));
      addFunction(new AsynchronLocalFunction("setFilter",
        new string[]{"double","timeConstant"},new setFilterInvoker(this), false));
      // The mask travels as a 64-bit "long", which lets it select bits 0 to 63. For example,
      // selecting calorimeters 0, 1, 5 and 7 gives the value 0xA3.
      addFunction(new SynchronLocalFunction("getHeaterOutput","double",
        new string[]{"long","mask"},new getHeaterOutputInvoker(this), false));
      addFunction(new AsynchronLocalFunction("uploadCalibrationDataToFlash",
        new string[]{"int16","indexCalorimeter"},new uploadCalibrationDataToFlashInvoker(this), false));
      addFunction(new AsynchronLocalFunction("downloadCalibrationDataFromFlash",
        new string[]{"int16","indexCalorimeter"},new downloadCalibrationDataFromFlashInvoker(this), false));



      // Each remote event stores the index that addFunction returns, and its send method passes
      // that index to sendAsynchronCall. That stored index is the only link between the two, so
      // every remote registration has to assign its field. An unassigned field keeps its default
      // of 0 and targets whatever function holds index 0.
      indexOutputPowerSet = addFunction(new AsynchronRemoteFunction("OutputPowerSet", new string[]{"double","time","int16","indexCalorimeter","bool","bHeater","int16","value"}, null));
      
      indexAdCalibrationDone = addFunction(new AsynchronRemoteFunction("AdCalibrationDone", 
        new string[]{"int16","indexAd"}, null));
      
      indexStaticCalibrationDone = addFunction(new AsynchronRemoteFunction("StaticCalibrationDone", 
        new string[]{"int16","indexCalorimeter","double","duration","double","energy"}, null));
      
      indexOnCalorimeterAssign = addFunction(new AsynchronRemoteFunction("OnCalorimeterAssign", 
        new string[]{"int16","indexCalorimeter","int16","indexBoard","int16","indexAd"}, null));
      
      indexonOffsetChanged = addFunction(new AsynchronRemoteFunction("onOffsetChanged", 
        new string[]{"int16","indexCalorimeter","double","time","double","newOffset","double","oldOffset"}, null));
      
      indexonGainAndOffsetChanged = addFunction(new AsynchronRemoteFunction("onGainAndOffsetChanged", 
        new string[]{"int16","indexCalorimeter","double","time","double","newGain","double","newOffset","double","oldGain","double","oldOffset"}, null));
      
      indexonUploadToFlash = addFunction(new AsynchronRemoteFunction("onUploadToFlash", 
        new string[]{"int16","indexCalorimeter","bool","succeeded","TStr","message"}, null));
      
      indexonDownloadFromFlash = addFunction(new AsynchronRemoteFunction("onDownloadFromFlash", 
        new string[]{"int16","indexCalorimeter","bool","succeeded","TStr","message"}, null));
      
    }
    
    #region FunctionInvokers
    
    /// <summary>
    /// Each invoker keeps a reference to the owning endpoint, decodes the wire parameters in their
    /// registered order, and forwards them to the abstract method.
    /// </summary>
    private sealed class readCalorimeterInfoInvoker : SynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal readCalorimeterInfoInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input, BuildBuffer output)
      {
        // Indices arrive as int16 and are widened to int, so any int16 value, negative ones
        // included, reaches the implementation unchecked.
        int _indexCalorimeter = _input.readInt16();
        string response_ = owner.readCalorimeterInfo(_indexCalorimeter);
        // The string result must be appended here; the declared return type "TStr" demands exactly
        // one string.
        output.appendString(response_);
      }
    }
    
    private sealed class writeCalorimeterInfoInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal writeCalorimeterInfoInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        // The index has to be read before info, matching the order in the registration.
        string _info = _input.readString();
        owner.writeCalorimeterInfo(_indexCalorimeter,_info);
      }
    }
    
    private sealed class StartFullHeaterCalibrationInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal StartFullHeaterCalibrationInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        owner.StartFullHeaterCalibration();
      }
    }
    
    private sealed class AbortHeaterCalibrationInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal AbortHeaterCalibrationInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        owner.AbortHeaterCalibration();
      }
    }
    
    private sealed class startTemperatureDynamicsCalibrationInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal startTemperatureDynamicsCalibrationInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        owner.startTemperatureDynamicsCalibration();
      }
    }
    
    private sealed class stopTemperatureDynamicsCalibrationInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal stopTemperatureDynamicsCalibrationInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        owner.stopTemperatureDynamicsCalibration();
      }
    }
    
    private sealed class startGainCalibrationInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal startGainCalibrationInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        // The two bool reads must keep the order bothSides, then tweak.
        bool _bothSides = _input.readBoolean();
        bool _tweak = _input.readBoolean();
        owner.startGainCalibration(_indexCalorimeter,_bothSides,_tweak);
      }
    }
    
    private sealed class stopGainCalibrationInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal stopGainCalibrationInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        owner.stopGainCalibration(_indexCalorimeter);
      }
    }
    
    private sealed class StartStaticCalibrationInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal StartStaticCalibrationInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        // side arrives as int16, even though the implementation receives an int.
        int _side = _input.readInt16();
        double _power = _input.readDouble();
        double _duration = _input.readDouble();
        owner.StartStaticCalibration(_indexCalorimeter,_side,(double)_power,(double)_duration);
      }
    }
    
    private sealed class StopStaticCalibrationInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal StopStaticCalibrationInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        owner.StopStaticCalibration(_indexCalorimeter);
      }
    }
    
    private sealed class GetIdDeviceInvoker : SynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal GetIdDeviceInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input, BuildBuffer output)
      {
        string response_ = owner.GetIdDevice();
        output.appendString(response_);
      }
    }
    
    private sealed class ReverseLookupCalorimeterInvoker : SynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal ReverseLookupCalorimeterInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input, BuildBuffer output)
      {
        int _indexCalorimeter = _input.readInt16();
        Int32 response_ = owner.ReverseLookupCalorimeter(_indexCalorimeter);
        // The result is written as int32 to match the "int32" return declared for
        // ReverseLookupCalorimeter. A result of -1 means no lookup was possible.
        output.appendInt32(response_);
      }
    }
    
    private sealed class LookupCalorimeterInvoker : SynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal LookupCalorimeterInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input, BuildBuffer output)
      {
        int _indexRPC = _input.readInt16();
        int _indexAd = _input.readInt16();
        int response_ = owner.LookupCalorimeter(_indexRPC,_indexAd);
        // The result is written as int16, so a -1 for "no lookup" fits, and the int16 width is the
        // declared contract.
        output.appendInt16(response_);
      }
    }
    
    private sealed class GetCalorimeterEnabledInvoker : SynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal GetCalorimeterEnabledInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input, BuildBuffer output)
      {
        int _indexCalorimeter = _input.readInt16();
        bool response_ = owner.GetCalorimeterEnabled(_indexCalorimeter);
        output.appendBoolean(response_);
      }
    }
    
    private sealed class GetEnabledInvoker : SynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal GetEnabledInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input, BuildBuffer output)
      {
        int _indexRPC = _input.readInt16();
        int _indexAd = _input.readInt16();
        bool response_ = owner.GetEnabled(_indexRPC,_indexAd);
        output.appendBoolean(response_);
      }
    }
    
    private sealed class AssignCalorimeterInvoker : SynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal AssignCalorimeterInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      /// <summary>
      /// Nothing is written to output, because the registered return type is "void".
      /// </summary>
      public void invoke(ExtractBuffer _input, BuildBuffer output)
      {
        int _indexBoard = _input.readInt16();
        int _indexAd = _input.readInt16();
        int _indexCalorimeter = _input.readInt16();
        owner.AssignCalorimeter(_indexBoard,_indexAd,_indexCalorimeter);
      }
    }
    
    private sealed class SwapCalorimetersInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal SwapCalorimetersInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        // Either index may be -1 to mark a calorimeter for removal, so negative values are passed
        // through as they are.
        int _indexCalorimeter1 = _input.readInt16();
        int _indexCalorimeter2 = _input.readInt16();
        owner.SwapCalorimeters(_indexCalorimeter1,_indexCalorimeter2);
      }
    }
    
    private sealed class SetCalorimeterEnabledInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal SetCalorimeterEnabledInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        bool _enabled = _input.readBoolean();
        owner.SetCalorimeterEnabled(_indexCalorimeter,_enabled);
      }
    }
    
    private sealed class setMeasurementTypeInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal setMeasurementTypeInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        int _measurementType = _input.readInt16();
        owner.setMeasurementType(_indexCalorimeter,_measurementType);
      }
    }
    
    private sealed class setFeedbackCounterPowerInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal setFeedbackCounterPowerInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        double _power = _input.readDouble();
        owner.setFeedbackCounterPower(_indexCalorimeter,(double)_power);
      }
    }
    
    private sealed class setDADataInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal setDADataInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        // bSide is read before the three doubles, in the order resistance, daSpan,
        // timeCalibration.
        bool _bSide = _input.readBoolean();
        double _resistance = _input.readDouble();
        double _daSpan = _input.readDouble();
        double _timeCalibration = _input.readDouble();
        owner.setDAData(_indexCalorimeter,_bSide,(double)_resistance,(double)_daSpan,(double)_timeCalibration);
      }
    }
    
    private sealed class setCalorimeterFlipInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal setCalorimeterFlipInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        bool _isHeaterABFlipped = _input.readBoolean();
        bool _isDetectorABFlipped = _input.readBoolean();
        owner.setCalorimeterFlip(_indexCalorimeter,_isHeaterABFlipped,_isDetectorABFlipped);
      }
    }
    
    private sealed class setupInputAmplifierInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal setupInputAmplifierInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        // current and voltage travel as 4-byte floats, not doubles, matching the "float" entries
        // in the registration.
        float _current = _input.readFloat();
        float _voltage = _input.readFloat();
        bool _updateDataset = _input.readBoolean();
        owner.setupInputAmplifier(_indexCalorimeter,(float)_current,(float)_voltage,_updateDataset);
      }
    }
    
    private sealed class selectAdInputInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal selectAdInputInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        // The local variable is named _adInput, but it maps to the registered parameter "input": 0
        // for disconnected, 1 for detector, 2 for heater.
        int _adInput = _input.readInt16();
        owner.selectAdInput(_indexCalorimeter,_adInput);
      }
    }
    
    private sealed class setOffsetInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal setOffsetInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        double _offset = _input.readDouble();
        // relative is the last field on the wire, after the double offset.
        bool _relative = _input.readBoolean();
        owner.setOffset(_indexCalorimeter,(double)_offset,_relative);
      }
    }
    
    private sealed class defineGainInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal defineGainInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        int _indexCalorimeter = _input.readInt16();
        double _measuredSignal = _input.readDouble();
        // The invoker does not check for zero values; the implementation handles zero in
        // measuredSignal or output.
        double _output = _input.readDouble();
        owner.defineGain(_indexCalorimeter,(double)_measuredSignal,(double)_output);
      }
    }
    
    private sealed class setFilterInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal setFilterInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        // The time constant is forwarded unchanged; any clamping of non-positive values is left to
        // setFilter.
        double _timeConstant = _input.readDouble();
        owner.setFilter((double)_timeConstant);
      }
    }
    
    private sealed class getHeaterOutputInvoker : SynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal getHeaterOutputInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input, BuildBuffer output)
      {
        // The mask is read as a 64-bit value to match the "long" type in the registration.
        long _mask = _input.readLong64();
        double response_ = owner.getHeaterOutput(_mask);
        // The result goes back as a double, the mean power in mW.
        output.appendDouble(response_);
      }
    }
    
    private sealed class uploadCalibrationDataToFlashInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal uploadCalibrationDataToFlashInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        // Only the index is sent. Completion is reported asynchronously through onUploadToFlash.
        int _indexCalorimeter = _input.readInt16();
        owner.uploadCalibrationDataToFlash(_indexCalorimeter);
      }
    }
    
    private sealed class downloadCalibrationDataFromFlashInvoker : AsynchronCallInvoker
    {
      MultiCalorimeterSupervisorServerRPC owner;
      internal downloadCalibrationDataFromFlashInvoker(MultiCalorimeterSupervisorServerRPC owner) { this.owner = owner; }
      public void invoke(ExtractBuffer _input)
      {
        // Only the index travels with the request. The result arrives later through the
        // onDownloadFromFlash event.
        int _indexCalorimeter = _input.readInt16();
        owner.downloadCalibrationDataFromFlash(_indexCalorimeter);
      }
    }
    
    #endregion
  }
}
