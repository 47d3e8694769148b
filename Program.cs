/*
 * Starts the server in a fixed order: it binds the settings, builds the datamodel and creates or
 * upgrades the database, registers services, and seeds a first admin when there are no users. Only
 * then does it map routes. Every /api and /odata route needs a bearer token and a current user.
 * Handlers create adapters or EF contexts per call and dispose them. The first middleware catches
 * whatever the handlers throw and answers with JSON. The Api class holds the shared JSON, body and
 * query helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.MigrationsHelper;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.OData;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.Queries.Definitions;
using Oblatec.Core.Infrastructure;
using Oblatec.Core.Infrastructure.Emails;
using Oblatec.Core.Infrastructure.Messaging;
using Oblatec.Core.Infrastructure.UserManagement;
using Oblatec.Core.Settings;
using Oblatec.Demo.DemoManager;
using Oblatec.Modules.DataUpload;
using Oblatec.Modules.Files;
using Oblatec.Modules.Manager;
using Oblatec.Modules.Storage;

// The start: settings, the datamodel, the database, then the HTTP server and its routes.
var builder = WebApplication.CreateBuilder(args);
// A missing "Oblatec" section falls back to all defaults, so the server starts on SQLite in the DP
// data-access mode.
var settings = builder.Configuration.GetSection("Oblatec").Get<OblatecSettings>() ?? new OblatecSettings();
if (settings.Database.DBMS == "SQLITE")
{
    // The data source may be a relative path, so it is resolved against the working directory. Its
    // folder is created because SQLite makes the database file but not missing folders.
    var file = Path.GetFullPath(new SqliteConnectionStringBuilder(settings.Database.ConnectionString).DataSource);
    Directory.CreateDirectory(Path.GetDirectoryName(file));
}

// The model and schema are prepared before the container is built, so every service and the admin
// bootstrap below find an up-to-date database.
var model = DatabaseMigrator.BuildModel(settings);
using (var adapter = new DataAccessManager(settings, model, null).CreateAdapter())
{
    DatabaseMigrator.CreateOrUpgrade(model, settings, adapter);
}

var services = builder.Services;
services.AddSingleton(settings);
services.AddSingleton<SettingsRepository>();
services.AddSingleton(model);
services.AddHttpContextAccessor();
services.AddMemoryCache();
services.AddSingleton<ICurrentUserAccessor, HttpCurrentUserAccessor>();
services.AddSingleton<IDataAccessManager, DataAccessManager>();
services.AddSingleton<IOblatecUserManager, OblatecUserManager>();
services.AddSingleton<MessageSender>();
// Both message interfaces resolve to the one MessageSender singleton instead of separate
// instances.
services.AddSingleton<IEmailSender>(sp => sp.GetRequiredService<MessageSender>());
services.AddSingleton<ISmsSender>(sp => sp.GetRequiredService<MessageSender>());
// Each request scope gets its own context from the data access manager. The Identity stores
// registered below take their OblatecDBContext from here too.
services.AddScoped(sp => sp.GetRequiredService<IDataAccessManager>().CreateEFContext());
services.AddScoped<ServiceSaveEntities>();
services.AddScoped<StorageManager>();
services.AddScoped<ProjectManager>();
services.AddScoped<ServiceResetDatabase>();
services.AddAuthentication(IdentityConstants.BearerScheme).AddBearerToken(IdentityConstants.BearerScheme);
services.AddAuthorization();
services.AddIdentityCore<IdentityUser>().AddEntityFrameworkStores<OblatecDBContext>().AddApiEndpoints();

var app = builder.Build();

// Runs once at start with a context of its own, outside any request. Because it acts only when the
// Users set is empty, later restarts leave existing users alone.
using (var db = app.Services.GetRequiredService<IDataAccessManager>().CreateEFContext())
{
    if (!db.Users.Any())
        app.Services.GetRequiredService<IOblatecUserManager>().BootstrapAdmin(settings.Security.BootstrapAdminEmail);
}

// A UserMessageException becomes a 4xx answer with its code, message and details.
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (UserMessageException e)
    {
        // The status comes from the code: ErrorCode.E00008 gives 409, and ErrorCode.MissingInput
        // falls to the default 400.
        context.Response.StatusCode = Api.StatusOf(e.Code);
        await Api.Json(new { code = e.Code.ToString(), message = e.Message, details = e.Details }).ExecuteAsync(context);
    }
    catch (Exception e)
    {
        // Any other exception answers 500 with the exception's message and no details.
        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
        await Api.Json(new { code = "InternalError", message = e.Message }).ExecuteAsync(context);
    }
});
app.UseAuthentication();
app.UseAuthorization();
app.MapIdentityApi<IdentityUser>();

// RequireAuthorization turns away requests without a valid token. The filter then turns away
// tokens whose user has no current user, and both answer 401.
var api = app.MapGroup("/api").RequireAuthorization().AddEndpointFilter(Api.RequireCurrentUser);
var odata = app.MapGroup("/odata").RequireAuthorization().AddEndpointFilter(Api.RequireCurrentUser);

// Administrators get the admin view of the datamodel, everyone else the non-admin view.
api.MapGet("/datamodel", (ICurrentUserAccessor user) =>
    Api.Json(user.CurrentUser.IsAdmin ? model.GetAdminDatamodel() : model.GetNonAdminDatamodel()));

// Saving
api.MapPost("/entity", async (HttpRequest request, ServiceSaveEntities save) =>
    Api.Json(save.Save(await Api.Body<JObject>(request))));
// Uses the same save service as /entity, only with SyncMode switched on in its options.
api.MapPost("/sync", async (HttpRequest request, ServiceSaveEntities save) =>
    Api.Json(save.Save(await Api.Body<JObject>(request), new ServiceSaveEntities.Options { SyncMode = true })));
api.MapGet("/file/{id}", async (string id, IDataAccessManager dam) =>
{
    using (var adapter = dam.CreateAdapter())
    {
        // Reading the row through the query applies the File rule: a file is readable when its subject is.
        var query = new QueryDefinition { View = model.FindTable("File"), FilterExpression = new QueryDefinition.Filter(new QueryDefinition.Field("ID"), "eq", id) };
        // A row hidden by the File rule looks the same as a missing one, so both answer 404.
        var row = adapter.ExecuteQueryDefinition(query).Rows.FirstOrDefault();
        if (row == null) return Results.NotFound();
        using (var db = dam.CreateEFContext())
        {
            // The content is fetched by the ID of the row the query returned, so it is read only
            // after access was granted.
            var content = await new FileManager(db, settings.FileStorage, dam).GetContentAsync(row.ID);
            // Without a stored media type the download is sent as application/octet-stream, named
            // after the row's name value.
            return Results.File(content, row.Value<string>("mediaType") ?? "application/octet-stream", row.Value<string>("name"));
        }
    }
});

// Reading
api.MapGet("/query/{view}", (string view, HttpRequest request, IDataAccessManager dam) =>
    Api.Query(dam, new QueryFromODataURL(model, view, request.Query)));
// Runs the same URL query with forODataEndpoint set, and wraps its rows in a payload that carries
// the configured URIBase as host name.
odata.MapGet("/{view}", (string view, HttpRequest request, IDataAccessManager dam) =>
    Api.Json(new ODataSetPayload
    {
        Hostname = settings.Instance.URIBase,
        Name = view,
        Value = Api.Run(dam, new QueryFromODataURL(model, view, request.Query, forODataEndpoint: true)).Rows
    }));
// The POST form takes the query as a JSON body instead of URL options.
api.MapPost("/query/{view}", async (string view, HttpRequest request, IDataAccessManager dam) =>
    Api.Query(dam, new QueryFromJSON(model, view, await Api.Body<JObject>(request), new DatasetQueryScope())));
api.MapGet("/query/entity/{eClass}/{id}", (string eClass, string id, IDataAccessManager dam) =>
{
    using (var adapter = dam.CreateAdapter())
    {
        var entity = adapter.FetchEntity(id, eClass);
        return entity == null ? Results.NotFound() : Api.Json(entity);
    }
});
api.MapGet("/search", (string q, IDataAccessManager dam) =>
{
    using (var adapter = dam.CreateAdapter()) return Api.Json(adapter.ExecuteEntityIndexQuery(q));
});
// Every query option except q is passed to the suggestion query, next to the search text q itself.
api.MapGet("/suggest/{eClass}/{field}", (string eClass, string field, string q, HttpRequest request, IDataAccessManager dam) =>
    Api.Query(dam, new QuerySuggestFieldValues(model, eClass, field, q, request.Query.Where(p => p.Key != "q"))));
api.MapDelete("/entity/{eClass}/{id}", (string eClass, string id, IDataAccessManager dam) =>
{
    using (var adapter = dam.CreateAdapter())
    {
        // The write check runs before deletion. A refusal raises NotAuthorized, which the
        // middleware turns into 403.
        if (!adapter.CanWrite(id, eClass))
            throw new UserMessageException(ErrorCode.NotAuthorized, $"Cannot delete {eClass} {id} without access type 'Write'");
        adapter.DeleteEntity(id, eClass);
        return Results.NoContent();
    }
});

// Storage locations
api.MapGet("/storage/locations", (HttpRequest request, StorageManager storage) => Api.Json(storage.GetAll(request.Query)));
api.MapGet("/storage/locations/{id}", (string id, StorageManager storage) => Api.Json(storage.Get(id)));
api.MapGet("/storage/locations/{id}/parents", (string id, StorageManager storage) => Api.Json(storage.GetParents(id)));
api.MapPut("/storage/locations", async (HttpRequest request, StorageManager storage) =>
    Api.Json(storage.Insert(await Api.Body<List<DynamicEntity>>(request))));
// Passes the location ID from the route and the entity list from the body to
// StorageManager.CheckIn.
api.MapPost("/storage/locations/{id}/checkin", async (string id, HttpRequest request, StorageManager storage) =>
    Api.Json(storage.CheckIn(id, await Api.Body<List<DynamicEntity>>(request))));
api.MapPost("/storage/checkout", async (HttpRequest request, StorageManager storage) =>
    Api.Json(storage.CheckOut(await Api.Body<List<DynamicEntity>>(request))));

// Projects
api.MapDelete("/projects/{id}", (string id, ProjectManager projects) => { projects.Delete(id); return Results.NoContent(); });
api.MapGet("/projects/{id}/access", (string id, ProjectManager projects) => Api.Json(projects.GetAccessControlList(id)));
api.MapGet("/projects/{id}/users", (string id, ProjectManager projects) => Api.Json(projects.GetUserList(id)));
api.MapPost("/projects/{id}/access", async (string id, HttpRequest request, ProjectManager projects) =>
{
    var body = await Api.Body<JObject>(request);
    // A key missing from the body reaches AddAccess as null.
    projects.AddAccess(id, (string)body["accessType"], (string)body["userID"], (string)body["departmentID"]);
    return Results.NoContent();
});
api.MapDelete("/projects/{id}/access/{userOrDeptId}", (string id, string userOrDeptId, ProjectManager projects) =>
{
    // RemoveAccess takes the user or department ID first and the project ID second, the reverse of
    // the route order.
    projects.RemoveAccess(userOrDeptId, id);
    return Results.NoContent();
});

// Users
api.MapGet("/users/{idOrEmail}", (string idOrEmail, IOblatecUserManager users) =>
    users.Find(idOrEmail) is User user ? Api.Json(user) : Results.NotFound());
// The admin check runs before the body is read, so a refused request never reaches Create.
api.MapPost("/users", async (HttpRequest request, IOblatecUserManager users, ICurrentUserAccessor current) =>
{
    // Users are added when an administrator invites them.
    if (!current.CurrentUser.IsAdmin)
        throw new UserMessageException(ErrorCode.NotAuthorized, "Only administrators can invite users.");
    return Api.Json(users.Create(await Api.Body<User>(request)));
});
api.MapPut("/users/{id}", async (string id, HttpRequest request, IOblatecUserManager users) =>
{
    var user = await Api.Body<User>(request);
    // The ID from the route overrides any ID sent in the body.
    user.ID = id;
    return Api.Json(users.Update(user));
});

// Messages
api.MapPost("/messages/email", async (HttpRequest request, IEmailSender email) =>
{
    var body = await Api.Body<JObject>(request);
    await email.SendEmailAsync((string)body["to"], (string)body["subject"], (string)body["text"]);
    return Results.NoContent();
});
api.MapPost("/messages/sms", async (HttpRequest request, ISmsSender sms) =>
{
    var body = await Api.Body<JObject>(request);
    await sms.SendSmsAsync((string)body["to"], (string)body["text"]);
    return Results.NoContent();
});
// Both /email routes only parse the posted message into an EmailObject and return it as JSON;
// nothing is sent.
api.MapPost("/email", async (HttpRequest request) =>
    Api.Json(EmailCreator.CreateFromMultipartForm(await request.ReadFormAsync())));
api.MapPost("/email/mime", async (HttpRequest request) =>
    Api.Json(EmailCreator.CreateFromMimeMessage(await MimeMessage.LoadAsync(request.Body))));

// Demo data
api.MapPost("/demo/reset/groups", async (HttpRequest request, ServiceResetDatabase reset) =>
{
    // Each reset route reads a JSON array of group or table names from the body.
    reset.ResetGroups(await Api.Body<List<string>>(request));
    return Results.NoContent();
});
api.MapPost("/demo/reset/tables", async (HttpRequest request, ServiceResetDatabase reset) =>
{
    reset.ResetFullTables(await Api.Body<List<string>>(request));
    return Results.NoContent();
});
// Answers 404 when no demo setup class matches the name.
api.MapPost("/demo/{name}", (string name, IDataAccessManager dam, ICurrentUserAccessor user, SettingsRepository settingsRepository) =>
    DemoSetups.Run(name, dam, model, user, settingsRepository) ? Results.NoContent() : Results.NotFound());

// Run blocks until shutdown; everything below only declares types.
app.Run();

/// <summary>The small helpers the routes share: JSON in and out, queries, status codes.</summary>
static class Api
{
    /// <summary>
    /// Property names are camel-cased but dictionary keys keep their case. A property SubjectID is
    /// written as subjectID, while a dictionary key SubjectID stays as it is.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false } }
    };

    /// <summary>
    /// Serializes with Json.NET and these settings instead of the framework serializer, and sends
    /// the text with an application/json content type.
    /// </summary>
    public static IResult Json(object value) =>
        Results.Text(JsonConvert.SerializeObject(value, JsonSettings), "application/json");

    /// <summary>
    /// Reads the whole body as text and hands it to Json.NET. Disposing the reader also closes the
    /// request body stream.
    /// </summary>
    public static async Task<T> Body<T>(HttpRequest request)
    {
        using (var reader = new StreamReader(request.Body))
        {
            return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync());
        }
    }

    /// <summary>
    /// The adapter lives only for this one query and is disposed before the result is serialized.
    /// </summary>
    public static QueryResult Run(IDataAccessManager dam, QueryDefinition query)
    {
        using (var adapter = dam.CreateAdapter()) return adapter.ExecuteQueryDefinition(query);
    }

    public static IResult Query(IDataAccessManager dam, QueryDefinition query) => Json(Run(dam, query));

    /// <summary>401 for a sign-in that has no (active) MD_User row.</summary>
    public static async ValueTask<object> RequireCurrentUser(EndpointFilterInvocationContext context, EndpointFilterDelegate next) =>
        context.HttpContext.RequestServices.GetRequiredService<ICurrentUserAccessor>().CurrentUser == null
            ? Results.Unauthorized()
            : await next(context);

    /// <summary>
    /// Aliases share values with their main names, so AccessDenied and authorization_failed also
    /// give 403, and ENTITY_DOES_NOT_EXIST gives 404.
    /// </summary>
    public static int StatusOf(ErrorCode code)
    {
        switch (code)
        {
            case ErrorCode.NotAuthorized:
            case ErrorCode.InvalidCredentials: return StatusCodes.Status403Forbidden;
            case ErrorCode.NotFound: return StatusCodes.Status404NotFound;
            case ErrorCode.MethodNotAllowed: return StatusCodes.Status405MethodNotAllowed;
            case ErrorCode.NotAcceptable: return StatusCodes.Status406NotAcceptable;
            case ErrorCode.concurrent_modification:
            case ErrorCode.E00007:
            case ErrorCode.E00008:
            case ErrorCode.E00014: return StatusCodes.Status409Conflict;
            // BadRequest, MissingInput, InvalidInput and their aliases, plus any value not listed
            // above, answer 400.
            default: return StatusCodes.Status400BadRequest;
        }
    }
}

public partial class Program
{
}
