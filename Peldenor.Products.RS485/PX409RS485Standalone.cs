namespace Peldenor.Products.RS485
{
    /// <summary>
    ///   A PX409 in standalone mode: the one unit on the bus that answers unaddressed commands.
    /// </summary>
    public class PX409RS485Standalone
    {
        private readonly PX409RS485Bus bus;

        public PX409RS485Standalone(PX409RS485Bus bus, string serialNumber)
        {
            this.bus = bus;
            this.SerialNumber = serialNumber;
        }

        public string SerialNumber { get; private set; }

        /// <summary>
        ///   The address the unit keeps for multidrop mode, read from the unit.
        /// </summary>
        public int UnitAddress
        {
            get { return this.bus.ReadUnitAddress(); }
        }
    }
}
