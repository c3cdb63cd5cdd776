using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger
    )
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [Authorize]
    [HttpGet("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var content = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        // The result of Process is not used, so content is returned as this call leaves it;
        // CheckUser calls the same processor with false.
        DeploymentFileProcessor.Process(content, true);

        return content;
    }

    [Authorize]
    [HttpGet("checkUser")]
    public async Task<object> CheckUser(
        string clientUsername,
        string clientPassword,
        bool updateClientPassword,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            // A null or empty username is rejected before any lookup, whatever the authentication
            // type.
            if (string.IsNullOrEmpty(clientUsername))
            {
                return ClientValidStatus.Invalid;
            }

            var appSettings = _globalAppSettings.GetSnapshot();
            var authenticationType = appSettings.AuthenticationType();
            // For ManicTime authentication the lowercased name is matched against ManicTime user
            // keys, and the password is not checked.
            if (authenticationType == "ManicTime")
            {
                var users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()),
                    cancellationToken
                    );
                if (users.Length == 0)
                {
                    return ClientValidStatus.Invalid;
                }

                // Valid needs exactly one match without a LockSecret, and LockRequired is returned
                // when every match has one. If two matches lack it, SingleOrDefault throws and the
                // catch below answers Invalid.
                var user = users.SingleOrDefault(a => a.LockSecret == null);
                return user != null ? ClientValidStatus.Valid : ClientValidStatus.LockRequired;
            }

            var usernameSplit = clientUsername.Split('\\');
            if (usernameSplit.Length != 2)
            {
                return ClientValidStatus.Invalid;
            }

            // When no new password is supplied, the password already stored in the deployment
            // content's server section is validated; if that section is missing, the password is
            // null.
            if (!updateClientPassword)
            {
                var content = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                DeploymentFileProcessor.Process(content, false);

                clientPassword = content?.Server?.Password;
            }

            return CheckWindowsUser(usernameSplit[0], usernameSplit[1], clientPassword) ?
                ClientValidStatus.Valid :
                ClientValidStatus.Invalid;
        }
        catch (Exception e)
        {
            // Any exception, including one from the user query or from SingleOrDefault, is logged
            // and reported as Invalid.
            _logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [HttpPost("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        // Both headers are set before the body is written, so the browser saves the response as
        // ManicTimeTrackerSettings.json.
        this.Response.ContentType = MediaTypes.ApplicationJson;
        this.Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");


        var appSettings = _globalAppSettings.GetSnapshot();
        var content = appSettings.GetDeploymentContent();

        // If no settings are there, we can create them from just the current request.
        if (content is null)
        {
            content = new DeploymentFileDto();
        }

        // Add server if not present, with default url.
        var server = content.Server ?? (content.Server = new ClientSettingsServerDto());
        if (server.Url is null)
        {
            // A stored URL is kept as it is; only a missing one is built from the request's scheme
            // and host, with the port included when the host carries one.
            server.Url = $"{Request.Scheme}://{Request.Host}";
        }

        // The downloaded file always gets _override set to "forbid", whatever the stored content
        // held.
        content._override = "forbid";

        // Null properties are dropped and names are camel-cased, so only values that are set
        // appear in the file.
        return Json(content, new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
        });
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string user, string? password)
    {
        // A domain equal to this machine's name, compared ignoring case, is checked against local
        // accounts; any other name is treated as a domain.
        var type = domain.EqualsIgnoringCase(Environment.MachineName)
            ? ContextType.Machine
            : ContextType.Domain;

        try
        {
            using var context = new PrincipalContext(type, domain);
            // A failure while creating the context or validating credentials is logged below and
            // counted as invalid credentials.
            return context.ValidateCredentials(user, password);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking Windows user {user}", user);
            return false;
        }
    }
}

public class SetupPostViewModel
{
    public string? ServerUrl { get; set; }
    public string? DataFolderOption { get; set; }
    public string? DataFolder { get; set; }
    public string? LogOnAs { get; set; }
    public string? ClientUsername { get; set; }
    public string? ClientPassword { get; set; }
    public bool UpdateClientPassword { get; set; }
    public bool UpdatePassword { get; set; }
    public bool LogOnAsFollowingMtAuth { get; set; }
    public string? ClientUsernameMtAuth { get; set; }
    public bool SendAsFollowingUser { get; set; }
}
