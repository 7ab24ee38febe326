// Sub-namespaces of GaltaVan.Com that files import without taking a class from them.
namespace GaltaVan.Com.LinkChannel { }
namespace GaltaVan.Com.ProxyChannel { }
namespace GaltaVan.Com.MultiChannel { }
namespace GaltaVan.Com.VBControls { }
namespace GaltaVan.Com.COMInterfaces { }
namespace GaltaVan.Com.Socket.Benchable { }
namespace GaltaVan.Com.Receivers { }
namespace GaltaVan.Com.Event { }
