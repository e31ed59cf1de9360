// Stand-in program for the outside services the program calls, on one loopback address
// (http://127.0.0.1:5090 from the scripts). Each service is in its own file.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
SignIn.Map(app);
HostedDatabase.Map(app);
ServerIp.Map(app);
Billing.Map(app);
ModelApis.Map(app);
HostedService.Map(app);
app.Run();
