/*
 * Fetches station metadata and sensor readings from a remote JSON web API and turns them into
 * StationInfo and Datum objects with Json.NET. Each method creates its own HttpClient, asks for
 * application/json, builds the request path on sCoastWatchURLBase and awaits the response body as
 * a string. GetStationCodesAsync lets HTTP and JSON errors reach the caller. The two reading
 * methods catch every exception and return null or an empty list instead, so callers cannot tell a
 * failure apart from a lack of data.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Newtonsoft.Json;


namespace PCLMellavan
{
	public class StationInfo
	{
		public string NERR_Site_ID { get; set; }
		public string Station_Code { get; set; }
		public string Station_Name { get; set; }
		public string Lat_Long { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public string Status { get; set; }
		public string Active_Dates { get; set; }
		public string State { get; set; }
		public string Reserve_Name { get; set; }
        private string _Params_Reported;
		public string Params_Reported 
        { 
            get
            {
                // Adds a space after each comma when read, e.g. "ATemp,RH" reads back as "ATemp,
                // RH". The stored value keeps the raw form, and null stays null.
                return _Params_Reported?.Replace(",", ", ");
            }
            set
            {
                _Params_Reported = value;
            }
        }
		public string Real_Time { get; set; }
	}



	public class Datum
	{
		public DateTime dtLocalDate { get; set; }
		public DateTime dtUTCDate { get; set; }
		public string sValue { get; set; }
	}
	public class CoastWatchUtility
	{
		/// <summary>
		/// Static and mutable, so changing it redirects every later request from all three methods.
		/// </summary>
		public static String sCoastWatchURLBase = "https://www.coastdata.example";

		public static async Task<List<StationInfo>> GetStationCodesAsync()
		{
			List<StationInfo> listItems;
			{
				listItems = new List<StationInfo>();
				using HttpClient client = new HttpClient();
				client.DefaultRequestHeaders.Accept.
					Add(new MediaTypeWithQualityHeaderValue("application/json"));
				var response = await client.GetStringAsync(sCoastWatchURLBase + "/CoastWatch/api/NERRS/GetStationCodes");
				// Returns null when the body is a JSON null. An HTTP or parse error propagates to
				// the caller.
				return JsonConvert.DeserializeObject<List<StationInfo>>(response);
			}
		}

        public async static Task<Datum> GetLatestValueAsync(string Station_Code, string sParamName)
        {
            Datum returnValue = null;
            try
            {
                List<Datum> listData = new List<Datum>();
                using HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Accept.
                        Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Station_Code and sParamName are concatenated into the path exactly as given.
                string path = sCoastWatchURLBase + "/CoastWatch/api/NERRS/SingleParam/" + Station_Code + "/1/" + sParamName;
                string response = await client.GetStringAsync(path);
                listData = JsonConvert.DeserializeObject<List<Datum>>(response);
                // Only a response of exactly one item is returned. Zero or several items yield
                // null, and a null deserialization throws inside the try, which also yields null.
                if(listData.Count==1)
                {
                    returnValue = listData[0];
                }
            }
            catch (Exception)
            {
            }
            return returnValue;
        }

		public async static Task<List<Datum>> GetLatestSingleParamRangeAsync(string Station_Code, DateTime mindate, DateTime maxdate, string sParamName)
		{
			List<Datum> listData = new List<Datum>();
			try
			{
				using HttpClient client = new HttpClient();
				client.DefaultRequestHeaders.Accept.
						Add(new MediaTypeWithQualityHeaderValue("application/json"));
				// Both bounds use the pattern "yyyy-MM-dd HHmmss", which puts a space inside each
				// path segment.
				string path = sCoastWatchURLBase + "/CoastWatch/api/NERRS/SingleParamRange/" + Station_Code +
					"/" + mindate.ToString("yyyy-MM-dd HHmmss") + "/" + maxdate.ToString("yyyy-MM-dd HHmmss") + "/" + sParamName;
				string response = await client.GetStringAsync(path);
				listData = JsonConvert.DeserializeObject<List<Datum>>(response);
			}
			catch (Exception)
			{
			}
			// After any failure this is still the empty list created at the start. It can be null
			// only if the body deserializes to null.
			return listData;
		}
	}
}
