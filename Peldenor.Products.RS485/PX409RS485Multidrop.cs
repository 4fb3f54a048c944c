namespace Peldenor.Products.RS485
{
    /// <summary>
    ///   A PX409 in multidrop mode: it answers only the commands that carry its unit address.
    /// </summary>
    public class PX409RS485Multidrop
    {
        public PX409RS485Multidrop(PX409RS485Bus bus, int unitAddress, string serialNumber)
        {
            this.UnitAddress = unitAddress;
            this.SerialNumber = serialNumber;
        }

        public int UnitAddress { get; private set; }

        public string SerialNumber { get; private set; }
    }
}
