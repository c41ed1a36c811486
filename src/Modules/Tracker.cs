/*
 * Downloads server and player status from the hub API as JSON, exposes it for binding, and can
 * refresh it every minute. PlayerData turns a name containing caret-digit colour codes into a WPF
 * Span of coloured runs.
 */
using SelteZa.Defs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Documents;
using System.Windows.Media;
using Newtonsoft.Json;

namespace SelteZa.Modules
{
    public class Tracker : BindingClass
    {
        /// <summary>
        /// A single WebClient is reused for every download.
        /// </summary>
        private WebClient webclient;
        public TrackerData TrackerData { get; set; }

        public Tracker()
        {           
            webclient = new WebClient();
        }

        /// <summary>
        /// Replaces TrackerData with the Data part of the wrapped API response, then notifies the
        /// whole object at once rather than each of its members.
        /// </summary>
        public async Task GetTrackerData()
        {
            // The relative path is resolved against App.EvneNoHubApiUrl. If that base lacks a
            // trailing slash, its last segment is replaced.
            var apiresponse = JsonConvert.DeserializeObject<APIResponse<TrackerData>>(await webclient.DownloadStringTaskAsync(new Uri(App.EvneNoHubApiUrl, "server/tracker/gettrackerdata")));

            TrackerData = apiresponse.Data;

            NotifyPropertyChanged(nameof(TrackerData));
        }

        /// <summary>
        /// Each call creates and starts its own 60 000 ms auto-resetting timer that calls
        /// GetTrackerData on every tick.
        /// </summary>
        public void SetRegularUpdate()
        {
            Timer regularUpdate = new Timer()
            {
                Interval = 60000,
                AutoReset = true
            };

            regularUpdate.Elapsed += (source, args) =>
            {
                GetTrackerData();
            };

            regularUpdate.Start();
        }        
    }

    public class TrackerData
    {
        public class ServerData
        {
            public string Mapname { get; set; }
            public int Clients { get; set; }
            public int Maxclients { get; set; }
            public string Status { get; set; }
            public string Statuscolor { get; set; }
            public string IP { get; set; }
            public string Port { get; set; }
        }

        public class PlayerData
        {
            public string Name { get; set; }

            /// <summary>
            /// The split pattern is captured, so the codes stay in the list and alternate with
            /// text. For example, "^1Red^7Man" splits to "", "^1", "Red", "^7", "Man"; the leading
            /// empty piece is dropped, leaving a red run and a white run.
            /// </summary>
            public Span ParsedName
            {
                get 
                {
                    Span span = new Span();

                    List<string> substrings = Regex.Split(Name, @"(\^\d)").ToList();

                    if (substrings[0] == "")
                        substrings.RemoveAt(0);

                    // Text that comes before any code gets ^0 in front of it, so it is drawn
                    // black.
                    if (substrings.Count == 0 || !Regex.IsMatch(substrings[0], @"\^\d"))
                        substrings = substrings.Prepend("^0").ToList();

                    // Pads the list to an even count so the loop can read pairs. For example, an
                    // empty name splits to one empty piece, which is dropped, prefixed with ^0 and
                    // padded here, giving one empty black run.
                    if (substrings.Count % 2 == 1)
                        substrings = substrings.Append("").ToList();

                    for (int i = 0; i < substrings.Count; i+=2)
                    {
                        Run run = new Run(substrings[i + 1]);
                        
                        // Any code not found in nameColors falls back to black.
                        run.Foreground = nameColors.TryGetValue(substrings[i], out var brush) ? brush : Brushes.Black;
                        
                        span.Inlines.Add(run);
                    }


                    return span;                
                }
            }

        }

        public ServerData Server { get; set; }
        public ObservableCollection<PlayerData> Players { get; set; }

        /// <summary>
        /// Maps the caret followed by each digit 0 to 9 to a brush.
        /// </summary>
        private static Dictionary<string, Brush> nameColors = new Dictionary<string, Brush>
        {
            { "^0", Brushes.Black },
            { "^1", Brushes.Red },
            { "^2", Brushes.Green },
            { "^3", Brushes.Gold },
            { "^4", Brushes.Blue },
            { "^5", Brushes.Cyan },
            { "^6", Brushes.Fuchsia },
            { "^7", Brushes.White },
            { "^8", Brushes.Orange },
            { "^9", Brushes.Gray },
        };

    }
}
