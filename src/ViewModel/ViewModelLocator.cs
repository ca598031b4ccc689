/*
 * Points the service locator at SimpleIoc and registers the two view models once, so each locator
 * and each GetInstance call gets the same instance of each.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;

namespace MapRouter.ViewModel
{
    /// <summary>
    /// Hands out the single MainViewModel and RouterViewModel; every locator shares them.
    /// </summary>
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            // These checks let each later locator skip the registration that the first one already
            // did.
            if (!SimpleIoc.Default.IsRegistered<MainViewModel>())
                SimpleIoc.Default.Register<MainViewModel>();
            if (!SimpleIoc.Default.IsRegistered<RouterViewModel>())
                SimpleIoc.Default.Register<RouterViewModel>();
        }

        public MainViewModel Main
        {
            get { return ServiceLocator.Current.GetInstance<MainViewModel>(); }
        }

        public RouterViewModel RouterViewModel
        {
            get { return ServiceLocator.Current.GetInstance<RouterViewModel>(); }
        }
    }
}
