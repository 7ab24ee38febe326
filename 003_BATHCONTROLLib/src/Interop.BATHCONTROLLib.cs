/*
 * Declares the managed side of a COM bath-control component: a class that stands for the COM
 * object, the dispatch interface it exposes, and the event plumbing. Class and interface methods
 * carry the same dispatch IDs (11, 12 and 13), so a call through either one reaches the same COM
 * member. The event provider takes a connection point container in its constructor; Init then uses
 * it to find the connection point for the event interface and creates the list for sink helpers.
 * The sink helper holds the integer that pairs a sink with that connection.
 */
namespace BATHCONTROLLib {
    
    
    /// <summary>
    ///BathControlClass
    ///</summary>
    [global::System.Runtime.InteropServices.ClassInterfaceAttribute(global::System.Runtime.InteropServices.ClassInterfaceType.None)]
    [global::System.Runtime.InteropServices.ComSourceInterfacesAttribute("BATHCONTROLLib._DBathControlEvents")]
    [global::System.Runtime.InteropServices.GuidAttribute("0B0AB3E5-2A87-11D5-8D14-5254ABDD2299")]
    [global::System.Runtime.InteropServices.ComImportAttribute()]
    [global::System.Runtime.InteropServices.TypeLibTypeAttribute(34)]
    public partial class BathControlClass : _DBathControl, BathControl, _DBathControlEvents_Event {
        /// <summary>
        /// Has no managed body; the runtime forwards the call to the COM object, and dispatch ID 11
        /// matches SendTemperatures on _DBathControl.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [global::System.Runtime.InteropServices.DispIdAttribute(11)]
        public virtual extern bool SendTemperatures();
        /// <summary>
        /// Forwarded the same way as SendTemperatures; dispatch ID 12 must stay equal to the
        /// interface's entry.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [global::System.Runtime.InteropServices.DispIdAttribute(12)]
        public virtual extern bool GetTemperatures();
        /// <summary>
        /// The probe number is a 16-bit short, so values outside -32768 to 32767 cannot be passed.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [global::System.Runtime.InteropServices.DispIdAttribute(13)]
        public virtual extern bool SelectProbe(short Probe);
    }
    
    /// <summary>
    /// ClassInterfaceType.None means no class interface is generated, so COM sees only the
    /// implemented _DBathControlEvents interface.
    /// </summary>
    [global::System.Runtime.InteropServices.ClassInterfaceAttribute(global::System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class _DBathControlEvents_SinkHelper : _DBathControlEvents {
        
        public int m_dwCookie;
        
        /// <summary>
        /// Internal, so only code in this assembly can create sink helpers.
        /// </summary>
        internal _DBathControlEvents_SinkHelper() {
            // Starts at 0, so a helper reads 0 until some other code stores a value in the public
            // field.
            this.m_dwCookie = 0;
        }
    }

    internal sealed partial class _DBathControlEvents_EventProvider : _DBathControlEvents_Event, System.IDisposable {
        
        private global::System.Runtime.InteropServices.UCOMIConnectionPointContainer m_ConnectionPointContainer;
        
        private global::System.Collections.ArrayList m_aEventSinkHelpers;
        
        private global::System.Runtime.InteropServices.UCOMIConnectionPoint m_ConnectionPoint;
        
        /// <summary>
        /// Must run after the constructor, because it reads m_ConnectionPointContainer, which only
        /// the constructor sets.
        /// </summary>
        private void Init() {
            global::System.Runtime.InteropServices.UCOMIConnectionPoint tmpConnectionPoint = null;
            // Built with the 16-byte Guid constructor. These bytes must match the event
            // interface's IID, or the container will not find the matching connection point.
            System.Guid tmpIID = new System.Guid(new byte[] { 
                        228, 
                        179, 
                        10, 
                        11, 
                        135, 
                        42, 
                        213, 
                        17, 
                        141, 
                        20, 
                        82, 
                        84, 
                        171, 
                        221, 
                        34, 
                        153});
            this.m_ConnectionPointContainer.FindConnectionPoint(ref tmpIID, out tmpConnectionPoint);
            this.m_ConnectionPoint = tmpConnectionPoint;
            // The sink helper list exists only after Init, so it stays null until Init has run.
            this.m_aEventSinkHelpers = new global::System.Collections.ArrayList();
        }
        
        public _DBathControlEvents_EventProvider(object container) {
            // The cast throws InvalidCastException if the object does not implement
            // UCOMIConnectionPointContainer.
            this.m_ConnectionPointContainer = ((global::System.Runtime.InteropServices.UCOMIConnectionPointContainer)(container));
        }
        
        public void Dispose() {
            this.Finalize();
            // Finalize has already run in the line above, so this stops the garbage collector from
            // running it a second time.
            global::System.GC.SuppressFinalize(this);
        }
    }

    [global::System.Runtime.InteropServices.GuidAttribute("0B0AB3E3-2A87-11D5-8D14-5254ABDD2299")]
    [global::System.Runtime.InteropServices.ComImportAttribute()]
    [global::System.Runtime.InteropServices.TypeLibTypeAttribute(4112)]
    [global::System.Runtime.InteropServices.InterfaceTypeAttribute(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public partial interface _DBathControl {
        
        /// <summary>
        /// InterfaceIsIDispatch means calls go through IDispatch by dispatch ID, so these IDs, not
        /// the method order, select the COM member.
        /// </summary>
        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [global::System.Runtime.InteropServices.DispIdAttribute(11)]
        bool SendTemperatures();
        
        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [global::System.Runtime.InteropServices.DispIdAttribute(12)]
        bool GetTemperatures();
        
        [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [global::System.Runtime.InteropServices.DispIdAttribute(13)]
        bool SelectProbe(short Probe);
    }
}
