/*
 * Registers the license service and the license settings updater with Autofac, each as a single
 * shared instance.
 */
using Autofac;

public class AutofacRegistrationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseService>().SingleInstance();

        builder.RegisterType<LicenseSettingsUpdater>().SingleInstance();
    }
}
