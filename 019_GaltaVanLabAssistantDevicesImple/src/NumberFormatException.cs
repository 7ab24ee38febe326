/*
 * Defines an application exception for number format errors, constructible with or without a
 * message.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories
{
    public class NumberFormatException : ApplicationException
    {
        public NumberFormatException()
        {
        } 

        public NumberFormatException(string message)
            : base(message)
        {
        } 
    } 
}
