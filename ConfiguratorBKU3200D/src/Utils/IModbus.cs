/*
 * Modbus link with established, lost and exchange events, an open flag and port name, and reads of
 * holding registers plus single and multiple register writes, each addressed by slave and register
 * address.
 */
namespace ConfiguratorBKU3200D.Utils {
    interface IModbus
    {
        event Modbus.ConnectionEstablishedHandler Established;
        event Modbus.ConnectionLostHandler Lost;
        event Modbus.ExchangeHandler ExchangeEvent;

        bool IsOpen { get; }
        string PortName { get; }

        ushort[] SafeReadHoldingRegister(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void SafeWriteMutipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
        void SafeWriteSingleRegisters(byte slaveAddress, ushort registerAddress, ushort value);
    }
}
