// Stand-in for the app's backend service: starts the in-memory API where --urls says.
LarderApp.Api.ApiServer.Create(args).Run();
