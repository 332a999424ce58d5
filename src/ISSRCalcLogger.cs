/*
 * Defines a logger contract with plain-text and formatted line output.
 */
using System;

namespace CYDARIO.Elutator
{
    public interface ISSRCalcLogger
    {
        void WriteLine(string value);
        void WriteLine(string format, params Object[] arg);
    }
}
