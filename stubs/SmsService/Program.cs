// Stand-in for the outside SMS campaign service: starts the in-memory server of SmsServer.cs on
// http://127.0.0.1:5180 (or the --urls given) and runs it until stopped.
SmsService.SmsServer.Create(args).Run();
