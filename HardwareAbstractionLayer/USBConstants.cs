/*
 * Holds USB vendor ID constants as an enum; GetProduct has an empty body.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Reflection;using System.Text;using System.Threading.Tasks;
using System.Management;
namespace CalsaLin;public class USBConstants
{public static void GetProduct()
{

}public enum VendorId:int
{Ftdi=0x0403,
Silicon_Labs=0x10c4,
Harvard=0x1FE9,
Huntsville=0x08d8,
}
}
