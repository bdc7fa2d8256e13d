// Stand-in for a GitLab server, started on a loopback address:
//   dotnet run --project stubs/GitLab -- --urls http://127.0.0.1:8929 [--seed FILE] [--data FOLDER]
using GitLabStandIn;

var app = await GitLabServer.BuildAsync(args);
await app.RunAsync();
