// Example: the PCLMellavan library called as a caller would.
// Usage: dotnet run --project examples/PCLMellavanExample -- <in.ulaw> <out.pcm> <H.265 SPS in hex> <CoastWatch base URL>
//   1. decodes a G.711 mu-law file to 16-bit PCM (host byte order, little-endian on x64/arm64),
//   2. prints the profile and size of the H.265 SPS,
//   3. lists the CoastWatch stations served at the base URL (e.g. the stand-in in stubs/CoastWatch).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using PCLMellavan;
using PCLMellavan.NVT;

namespace PCLMellavanExample
{
    public class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Usage: PCLMellavanExample <in.ulaw> <out.pcm> <H.265 SPS in hex> <CoastWatch base URL>");
                return (1);
            }

            byte[] abMuLaw = File.ReadAllBytes(args[0]);
            byte[] abPCM = G711.DecodeG711MuLawBytes(abMuLaw, 0, abMuLaw.Length);
            File.WriteAllBytes(args[1], abPCM);
            Console.WriteLine("G.711 mu-law: {0} samples decoded to {1} bytes of 16-bit PCM in {2}", abMuLaw.Length, abPCM.Length, args[1]);

            H265.SPS sps = new H265.SPS(PCLUtility.StringToByteArray(args[2].Replace(" ", "")).ToList());
            Console.WriteLine("H.265 SPS: profile {0}, {1}x{2}", sps.ProfileID, sps.uiImageWidth, sps.uiImageHeight);

            CoastWatchUtility.sCoastWatchURLBase = args[3].TrimEnd('/');
            List<StationInfo> listStations = await CoastWatchUtility.GetStationCodesAsync();
            Console.WriteLine("CoastWatch stations at {0}: {1}", CoastWatchUtility.sCoastWatchURLBase, listStations.Count);
            foreach (StationInfo station in listStations)
            {
                Console.WriteLine("  {0}  {1}, {2} ({3})", station.Station_Code, station.Station_Name, station.Reserve_Name, station.Status);
            }
            return (0);
        }
    }
}
