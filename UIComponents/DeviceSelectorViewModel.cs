/*
 * View model for the device selector; it adds no commands beyond the base class ones.
 */
using GeneralServices;

namespace UIComponents
{
    public class DeviceSelectorViewModel : NotifiableBase
    {



        protected override void CreateCommands()
        {
            base.CreateCommands();
        }

    }
}
