/*
 * Loads the application settings once from configuration.json in the working directory and hands
 * every caller the same instance through Current. The first access reads the whole file under a
 * static lock, so concurrent first calls parse it only once; later edits to the file are not seen.
 * Each printer entry stays a dynamic object with whatever keys its JSON holds.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;

namespace WelviVik.Core
{
    public sealed class AppConfiguration
    {
        public string Message { get; set; }
        public string Field { get; set; }
        public string InputFolder { get; set; }
        public string CountRequest { get; set; }
        public int SendingRate { get; private set; }

        public List<dynamic> Printers { get; private set; }

        // save file in working directory base on current machine
        public const string ConfigurationFile = "configuration.json";
        private static AppConfiguration _instance;
        public static AppConfiguration Current
        {
            get
            {
                lock (locker)
                {
                    if (_instance == null)
                    {
                        // Read file from working directory
                        var jsonString = File.ReadAllText(ConfigurationFile);
                        // JSON keys are read by exact name (sendingRate, countRequest,
                        // inputFolder, message, field, printers), and accessing one that is absent
                        // from the ExpandoObject throws.
                        dynamic jsonObject = JsonConvert.DeserializeObject<ExpandoObject>(jsonString);
                        AppConfiguration instance = new AppConfiguration();
                        instance.SendingRate = (int) jsonObject.sendingRate;
                        instance.CountRequest = (string) jsonObject.countRequest;
                        instance.InputFolder = (string) jsonObject.inputFolder;
                        instance.Message = (string)jsonObject.message;
                        instance.Field = (string)jsonObject.field;
                        instance.Printers = new List<dynamic>();
                        foreach (dynamic printer in jsonObject.printers)
                        {
                            instance.Printers.Add(printer);
                        }
                        // Assigned only after every field is read, so a parse or cast failure
                        // leaves _instance null and the next access tries the file again.
                        _instance = instance;
                    }
                    return _instance;
                }
            }
        }
        static object locker = new object();
    }
}
