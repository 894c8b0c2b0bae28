// Stand-in for the product's backend server, for local runs and tests only.
ApiServer.ApiServerApp.Create(args).Run();
