/*
 * Declares an exception type with only a parameterless constructor.
 */
using System;

namespace Norvilin.Robobase
{
    public class TestExecption:Exception
    {
        public TestExecption()
        { }
    }
}
