using static MapRouter.Base.Configuration;

namespace MapRouter.ViewModel.ChildViewModels
{
    /// <summary>
    /// The button that gives the selected port a device of this type.
    /// </summary>
    public class DeviceTypeViewModel : ButtonViewModel
    {
        public Device_Type TypeId { get; private set; }

        public DeviceTypeViewModel(Device_Type typeId)
        {
            TypeId = typeId;
            Label = typeId.ToString();
        }
    }
}
