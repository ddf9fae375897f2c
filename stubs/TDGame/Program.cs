// Stand-in for the game, which is outside this project: says that it runs and in which folder,
// and stays open until it is closed.
Console.WriteLine($"TDGame runs in {AppContext.BaseDirectory}");
Thread.Sleep(Timeout.Infinite);
