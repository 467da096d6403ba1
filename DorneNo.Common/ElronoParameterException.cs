/*
 * Signals an invalid argument; each non-empty constructor builds its message by inserting the
 * parameter name into a fixed text under the current culture.
 */
using System;
using System.Globalization;

namespace DorneNo.Common;

public class ElronoParameterException : ElronoException
{
    public ElronoParameterException() { }

    /// <summary>
    /// For "count" the message reads "Invalid parameter: count".
    /// </summary>
    public ElronoParameterException(string parameterName)
        : base(String.Format(CultureInfo.CurrentCulture, "Invalid parameter: {0}", parameterName)) { }

    public ElronoParameterException(string parameterName, Exception innerException)
        : base(String.Format(CultureInfo.CurrentCulture, "Invalid parameter: {0}", parameterName), innerException) { }
}
