/*
 * Checks that the three register calls of Utils.Modbus throw IOException while no port has been
 * opened.
 */
using System.IO;
using Xunit;

namespace ConfiguratorBKU3200D.Tests
{
    public class ModbusTests
    {
        [Fact]
        public void RegisterCallsWithoutOpenPortThrowIOException()
        {
            // Utils.Modbus: a bare Modbus names the stub's global namespace.
            var modbus = new Utils.Modbus();

            // Only the exception type is checked, so the slave, address and values passed here are
            // arbitrary.
            Assert.Throws<IOException>(() => modbus.SafeReadHoldingRegister(1, 1, 1));
            Assert.Throws<IOException>(() => modbus.SafeWriteMutipleRegisters(1, 3599, new ushort[] { 1 }));
            Assert.Throws<IOException>(() => modbus.SafeWriteSingleRegisters(1, 3, 5));
        }
    }
}
