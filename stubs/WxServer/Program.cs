// Starts the stand-in server of StandIn.cs; settings in appsettings.json, overridable as --Port=5443.
var app = WxServer.StandIn.Start(args);
Console.WriteLine("stand-in listening on " + string.Join(", ", app.Urls));
app.WaitForShutdown();
