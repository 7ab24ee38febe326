/*
 * Defines a plain exception type with only a parameterless constructor and a message constructor,
 * adding no fields of its own.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Protocols {

	/**
	 * A guard class for all lower level exceptions related to the PICO lab
	 * or the serial communications with it...
	 */
	public class PicoException : Exception {
		public PicoException() { }

		public PicoException(String message) : base(message) { }
	}
}
