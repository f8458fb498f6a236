namespace EasyUploader.Example {
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using EasyUploader.Client;
    using Newtonsoft.Json;

    /// <summary>
    /// Does the host's part: reads a Context from a JSON settings file, calls the client's public
    /// method named on the command line with the remaining arguments parsed as JSON, and prints the
    /// result as JSON. For example: mono EasyUploader.Example.exe settings.json GetOrders "[5]"
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Użycie: EasyUploader.Example.exe <ustawienia.json> <metoda> [argumenty w JSON ...]");
                return 1;
            }

            var context = JsonConvert.DeserializeObject<Context>(File.ReadAllText(args[0]));
            // %NAME% in the connection string is taken from the environment, so no password has to
            // be written into the settings file.
            context.ConnectionString = Environment.ExpandEnvironmentVariables(context.ConnectionString);

            using (var client = new EasyUploaderClient(context))
            {
                var method = typeof(EasyUploaderClient).GetMethods().FirstOrDefault(m => m.Name == args[1] && m.GetParameters().Length == args.Length - 2);
                if (method == null)
                {
                    Console.Error.WriteLine($"Brak metody {args[1]} z {args.Length - 2} argumentami");
                    return 1;
                }

                var parameters = method.GetParameters().Select((p, i) => JsonConvert.DeserializeObject(args[i + 2], p.ParameterType)).ToArray();
                try
                {
                    var result = method.Invoke(client, parameters);
                    Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
                }
                catch (TargetInvocationException ex)
                {
                    Console.Error.WriteLine("Błąd: " + ex.InnerException.Message);
                    return 1;
                }
            }
            return 0;
        }
    }
}
