using System;
using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Drawing;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices {
    /// <summary>
    /// Manager for device interfaces. Keeps track of the types of device interfaces that can be created, and implements UI functions
    /// relating to these device interfaces (such as displaying a selection dialog for selecting a type of device interface).
    /// </summary>
    public sealed class DeviceInterfaceUIManager {
        /// <summary>
        /// Static registry only; no instances.
        /// </summary>
        private DeviceInterfaceUIManager() {
        }

        static private IDeviceInterfaceSelectorFactory[] selectorFactories = new IDeviceInterfaceSelectorFactory[0];
        static private IBaseDeviceInterfaceType[] baseInterfaces = new IBaseDeviceInterfaceType[0];
        static private IDeviceInterfaceControlFactory[] controlFactories = new IDeviceInterfaceControlFactory[0];

        /// <summary>
        /// Add the class of a base interface to the registry.
        /// </summary>
        static public void addBaseInterface(Type baseInterfaceClass) {
            try {
                IBaseDeviceInterfaceType newInterface =
                    (IBaseDeviceInterfaceType)baseInterfaceClass.GetConstructor(Type.EmptyTypes).Invoke(null);

                // Grows the array by one on each registration; nothing checks for duplicates.
                baseInterfaces = MemUtilities.realloc(baseInterfaces, baseInterfaces.Length + 1);
                baseInterfaces[baseInterfaces.Length - 1] = newInterface;
            } catch (MemberAccessException) {
            } catch (System.Security.SecurityException) {
            } catch (System.InvalidCastException) {
            }
        }

        /// <summary>
        /// Unlike addBaseInterface, construction and cast failures here propagate to the caller.
        /// </summary>
        static public void addInterfaceSelectorFactory(Type factoryClass) {
            IDeviceInterfaceSelectorFactory factory =
                (IDeviceInterfaceSelectorFactory)factoryClass.GetConstructor(Type.EmptyTypes).Invoke(null);

            selectorFactories = MemUtilities.realloc(selectorFactories, selectorFactories.Length + 1);
            selectorFactories[selectorFactories.Length - 1] = factory;
        }

        /// <returns>The list of interface selectors.</returns>
        static public IDeviceInterfaceSelectorFactory[] getInterfaceSelectorFactories() {
            return selectorFactories;
        }

        /// <returns>The list of base interface types. An empty list if no interface's are available. Interfaces are identified
        /// through treelike ids separated by dots. The an interface's id should not be contained in possible pad of other interfaces ids.</returns>
        static public IBaseDeviceInterfaceType[] getBaseInterfaceTypes() {
            return baseInterfaces;
        }

        class InterfaceIdentifierStringArray : IStringArray {
            IBaseDeviceInterfaceType[] baseInterfaces;

            internal InterfaceIdentifierStringArray(IBaseDeviceInterfaceType[] baseInterfaces) {
                this.baseInterfaces = baseInterfaces;
            }

            public int Count {
                get {
                    return baseInterfaces.Length;
                }
            }


            public string stringAt(int index) {
                return baseInterfaces[index].Identifier;
            }
        }

        /// <summary>
        /// Find the base type for a device interface. Returns null if the base type could not be found.
        /// </summary>
        static public IBaseDeviceInterfaceType getBaseInterfaceType(string deviceTypeIdentifier) {
            // Picks the registered identifier that best matches the dot-separated type id, so a
            // more specific registration wins over its parent.
            int index = StringUtilities.findLongestMatch(deviceTypeIdentifier, new InterfaceIdentifierStringArray(baseInterfaces));

            if (index >= 0) {
                return baseInterfaces[index];
            } else {
                return null;
            }
        }

        /// <summary>
        /// Find the name of a device interface. If no name can be found an unknown device type-message is returned.
        /// </summary>
        static public string getNameOfInterfaceType(string typeId) {
            int index = StringUtilities.findLongestMatch(typeId, new InterfaceIdentifierStringArray(baseInterfaces));

            if (index >= 0) {
                return baseInterfaces[index].Name;
            } else {
                return LabAssistantResources.GetDefaultString("dw_UnknownInterface");
            }
        }

        /// <summary>
        /// Extract the selection data from the recreation data of a selector.
        /// This is used when a device interface needs different selection data than
        /// the available recreation data.
        /// </summary>
        /// <param name="recreationData">Data recreated from the selection.</param>
        /// <returns>Mapping with the same key/name-pairs as the recreation data, but using only new DataSetValueMappings for the selection data part.</returns>
        public static Value getSelectionData(Value recreationData) {
            if (recreationData is DataSet) {
                DataSet recSet = (DataSet)recreationData;
                return recSet.getValueWeak("selectionData");
            } else {
                return null;
            }
        }

        /// <summary>
        /// Gets an image for a device interface that represents the type.
        /// </summary>
        /// <param name="devInterface">The device interface.</param>
        /// <returns>A small image representing the interface type, or null if no image was found.</returns>
        public static Image GetSmallBaseInterfaceImage(DeviceInterface devInterface) {
            String typeIdentifier = devInterface.getTypeIdentifier();
            IBaseDeviceInterfaceType baseType = getBaseInterfaceType(typeIdentifier);
            if (baseType != null) {
                return baseType.SmallImage;
            }
            return null;
        }

        /// <summary>
        /// Registers a device interface control factory, which is used by CreateDeviceInterfaceControl.
        /// </summary>
        /// <param name="controlFactoryClass">Class for a device interface control factory.</param>
        public static void RegisterDeviceInterfaceControlFactory(Type controlFactoryClass) {
            // Registering the same factory class twice is a no-op.
            foreach (IDeviceInterfaceControlFactory factory in controlFactories) {
                if (factory.GetType() == controlFactoryClass)
                    return;
            }
            try {
                IDeviceInterfaceControlFactory factory =
                    (IDeviceInterfaceControlFactory)controlFactoryClass.GetConstructor(Type.EmptyTypes).Invoke(null);
                controlFactories = ArrayUtilities.Add(controlFactories, factory);
            } catch (Exception) {
            }
        }

        /// <param name="previousControl">The device interface control from a previously opened device interface file.
        /// Used if the interface control can handle these interfaces or if an updatable may be updated.
        /// Otherwise disposed.</param>
        public static Control CreateDeviceInterfaceControl(DeviceInterface[] deviceInterfaces, IExtractedHistoriesProvider[] extractedHistoriesProviders, Control previousControl) {
            string[] ids = new string[deviceInterfaces.Length];
            for (int i = 0; i < deviceInterfaces.Length; i++)
                ids[i] = deviceInterfaces[i].getTypeIdentifier();
            // The common dot-separated prefix of all interface type ids is what factories decide
            // on.
            string commonTypeParent = StringUtilities.GetCommonDotStrStart(ids, true);

            string supportedTypeParent = null;
            int highestFactory = -1;

            // A reusable previous control competes with the factories using its own matched
            // prefix.
            if (previousControl is IUpdatableDeviceInterfaceControl) {
                string upTypeStart;
                if (((IUpdatableDeviceInterfaceControl)previousControl).CanUseDeviceInterfaces(deviceInterfaces, commonTypeParent, out upTypeStart))
                    supportedTypeParent = upTypeStart;
            }

            for (int i = 0; i < controlFactories.Length; i++) {
                IDeviceInterfaceControlFactory factory = controlFactories[i];
                string cftypeStart;
                if (factory.CanCreateDeviceInterfaceControl(deviceInterfaces, commonTypeParent, out cftypeStart)) {
                    // A factory must match a strictly longer prefix to win, so on a tie the
                    // previous control, or the earlier factory, is kept.
                    if ((supportedTypeParent == null) || (cftypeStart.Length > supportedTypeParent.Length)) {
                        supportedTypeParent = cftypeStart;
                        highestFactory = i;
                    }
                }
            }


            if (supportedTypeParent == null) {
                if (previousControl != null)
                    previousControl.Dispose();
                return null;
            } else {
                // No factory beat the previous control, so it is updated and reused instead of
                // replaced.
                if (highestFactory < 0) {
                    ((IUpdatableDeviceInterfaceControl)previousControl).SetDeviceInterfaces(deviceInterfaces, extractedHistoriesProviders, commonTypeParent);
                    return previousControl;
                } else {
                    Control result;
                    try {
                        result = controlFactories[highestFactory].CreateDeviceInterfaceControl(deviceInterfaces, extractedHistoriesProviders, commonTypeParent);
                    } catch (Exception ex) {
                        // A failing factory is reported and yields null, as if no control were
                        // available.
                        Unexpected.exception(ex);
                        result = null;
                    }
                    if (previousControl != null)
                        previousControl.Dispose();
                    return result;
                }
            }
        }
    }

}
