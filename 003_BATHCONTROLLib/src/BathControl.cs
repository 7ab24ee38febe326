/*
 * Declares the COM interop surface of the bath control. The ComImport interface BathControl, with
 * its CoClass attribute, lets C# code write new BathControl() and get a BathControlClass, through
 * which each property call reaches the COM object by its dispatch ID. _DBathControl lists the ten
 * properties with the same IDs that BathControlClass carries. The event provider holds a
 * connection point and the sink helpers advised on it, and its Finalize undoes those advisories by
 * cookie before releasing the connection point.
 */
namespace BATHCONTROLLib {
    
    /// <summary>
    /// The bath control's interface (the coclass BathControl): its dispatch interface and its
    /// events.
    /// </summary>
    [global::System.Runtime.InteropServices.GuidAttribute("0B0AB3E3-2A87-11D5-8D14-5254ABDD2299")]
    [global::System.Runtime.InteropServices.CoClassAttribute(typeof(BathControlClass))]
    [global::System.Runtime.InteropServices.ComImportAttribute()]
    public interface BathControl : _DBathControl, _DBathControlEvents_Event {
    }
    
    /// <summary>
    /// The outgoing events interface (GUID 0B0AB3E4-...). The control declares no events on it.
    /// </summary>
    [global::System.Runtime.InteropServices.GuidAttribute("0B0AB3E4-2A87-11D5-8D14-5254ABDD2299")]
    [global::System.Runtime.InteropServices.InterfaceTypeAttribute(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface _DBathControlEvents {
    }
    
    /// <summary>
    /// The .NET events of _DBathControlEvents: none, as the events interface declares none.
    /// </summary>
    [global::System.Runtime.InteropServices.ComEventInterfaceAttribute(typeof(_DBathControlEvents), typeof(_DBathControlEvents_EventProvider))]
    public interface _DBathControlEvents_Event {
    }
    
    /// <summary>
    /// The control's properties, dispatch IDs 1 to 10, as AxBathControl reads and writes them.
    /// </summary>
    public partial interface _DBathControl {
        /// <summary>
        /// The dispatch IDs identify members in IDispatch calls, so each number must stay paired
        /// with its property here and in BathControlClass.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(1)]
        double TargetTemperature { get; set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(2)]
        double Preset1 { get; set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(3)]
        double Preset2 { get; set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(4)]
        double Preset3 { get; set; }
        /// <summary>
        /// Declared read and write like the others, so a set is passed on to the control as is.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(5)]
        double ProbeTemperature { get; set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(6)]
        double HighAlarmTemp { get; set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(7)]
        double LowAlarmTemp { get; set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(8)]
        double RequestedTemp { get; set; }
        /// <summary>
        /// The CLR types fix the marshalled types: ComPort is a 16-bit short and BaudRate a 32-bit
        /// int.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(9)]
        short ComPort { get; set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(10)]
        int BaudRate { get; set; }
    }
    
    public partial class BathControlClass {
        /// <summary>
        /// These extern InternalCall accessors have no managed body: the runtime forwards each get
        /// and set to the COM object under the same dispatch ID as the interface.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(1)]
        public virtual extern double TargetTemperature { [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(2)]
        public virtual extern double Preset1 { [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(3)]
        public virtual extern double Preset2 { [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(4)]
        public virtual extern double Preset3 { [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(5)]
        public virtual extern double ProbeTemperature { [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(6)]
        public virtual extern double HighAlarmTemp { [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(7)]
        public virtual extern double LowAlarmTemp { [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(8)]
        public virtual extern double RequestedTemp { [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(9)]
        public virtual extern short ComPort { [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
        [global::System.Runtime.InteropServices.DispIdAttribute(10)]
        public virtual extern int BaudRate { [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
    }
    
    internal sealed partial class _DBathControlEvents_EventProvider {
        
        /// <summary>
        /// The teardown that Dispose runs: each advised sink is unadvised by its cookie and the
        /// connection point is released. With no connection point found, there is nothing to undo.
        /// </summary>
        public void Finalize() {
            // Any exception is swallowed, so this teardown never throws to its caller; an
            // exception from one Unadvise ends the loop and skips the release.
            try {
                if (this.m_ConnectionPoint != null) {
                    // Each sink helper holds the cookie returned when it was advised, and Unadvise
                    // takes that cookie to cancel that one sink.
                    foreach (_DBathControlEvents_SinkHelper sinkHelper in this.m_aEventSinkHelpers) {
                        this.m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                    }
                    // Releases this wrapper's reference to the connection point once all sinks are
                    // unadvised.
                    global::System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_ConnectionPoint);
                }
            }
            catch (global::System.Exception) {
            }
        }
    }
}
