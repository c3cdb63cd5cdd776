using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.GlobalExceptionFilter;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
    container.RegisterModule<AutofacRegistrationModule>();
    container.RegisterType<LicenseValidator>().SingleInstance();
    container.RegisterModule<MyTimelinesModule>();
    container.RegisterPrimaryTeams();
    container.RegisterType<GlobalAppSettings>().SingleInstance();
    // Not a single instance: each resolve takes a fresh snapshot, so a component sees the settings
    // as they were when it was resolved.
    container.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
    container.RegisterType<UserContextAccessor>().AsImplementedInterfaces().SingleInstance();
    container.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
    // TeamDatabase is also exposed as IObservable<TeamSaved>, so other components can subscribe to
    // team saves from the same instance.
    container.RegisterType<TeamDatabase>().AsSelf().As<IObservable<TeamSaved>>().SingleInstance();
    container.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
    // This must be a single instance so that every component shares one set of per-timeline locks.
    // Separate instances would not serialize anything.
    container.RegisterType<TimelineLockService>().SingleInstance();
    container.RegisterType<ServerTagTimelineService>().SingleInstance();
    container.RegisterType<TagImportService>().SingleInstance();
    container.RegisterType<ServerRoleDatabase>().SingleInstance();
    container.RegisterType<PasswordHasher>().SingleInstance();
    container.RegisterType<RequestTypeCache>().SingleInstance();
    container.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
    container.RegisterType<VisibleUsersChecker>().SingleInstance();
    container.RegisterType<TeamMembersChecker>().SingleInstance();
    container.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
    container.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
    container.RegisterType<TokenGenerator>().SingleInstance();
    container.RegisterType<LeaveService>().SingleInstance();
    container.RegisterType<LeaveTypeDatabase>().SingleInstance();
    container.RegisterType<AnnualLeaveDatabase>().SingleInstance();
    container.RegisterType<NotificationService>().SingleInstance();
    container.RegisterType<TagCombinationListDatabase>().SingleInstance();
    container.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
    container.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
    container.RegisterType<DocumentDatabase>().SingleInstance();
    container.RegisterType<DocumentFingerprintService>().SingleInstance();
    container.RegisterType<CloudWebCatApiKeyProvider>().SingleInstance();
    container.RegisterType<WebCatApiKeyHashProvider>().AsSelf().As<IWebCatApiKeyProvider>().SingleInstance();
    // Registered as IStartupService, so it is resolved together with every other service of that
    // kind. The tests stop it through that collection.
    container.RegisterType<AdministratorAccountStartupService>().As<IStartupService>().SingleInstance();
    container.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
});

builder.Services.AddControllers(options => options.Filters.Add<ProjectExceptionFilter>()).AddNewtonsoftJson();
builder.Services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
// The default policy requires a user signed in through the Basic scheme, so an endpoint with no
// policy of its own answers 401 without credentials.
builder.Services.AddAuthorization(options => options.DefaultPolicy =
    new AuthorizationPolicyBuilder(BasicAuthenticationHandler.SchemeName).RequireAuthenticatedUser().Build());
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddHostedService<StartupServicesHost>();

var app = builder.Build();

// Order matters: authentication must come before authorization. UseUi sits between them, so it
// runs with the user already known but before the default policy applies.
app.UseRouting();
app.UseAuthentication();
app.UseUi();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program;
