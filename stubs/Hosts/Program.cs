// Stand-in for the maker's hosts that this machine lacks: the licence server, the update server,
// the SMS report receiver and the SIP account API. Start: dotnet run --project stubs/Hosts -- --urls http://127.0.0.1:1024
var app = WebApplication.CreateBuilder(args).Build();
Licence.Map(app);
Update.Map(app);
Reports.Map(app);
Accounts.Map(app);
app.Run();
