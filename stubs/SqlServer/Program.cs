// Stand-in for SQL Server: the console start. Arguments: <port> <data folder> <script>...
// Each script (T-SQL, batches split by GO) is loaded into a fresh database named after its file.
using SqlServerStandIn;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: SqlServer <port> <data folder> <script.sql>...");
    return 1;
}
using var server = TdsServer.Start(int.Parse(args[0]), args[1], args.Skip(2));
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
return 0;
