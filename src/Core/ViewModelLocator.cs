/*
 * Makes SimpleIoc the service locator and registers MainViewModel. Main resolves it through the
 * locator, and by default SimpleIoc returns the same instance on each call.
 */
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using WelviVik.Components;

namespace WelviVik.Core
{
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            SimpleIoc.Default.Register<MainViewModel>();
        }

        public MainViewModel Main
        {
            get { return ServiceLocator.Current.GetInstance<MainViewModel>(); }
        }
        
        public static void Cleanup()
        {
        }
    }
}
