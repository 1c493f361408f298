// Plain stand-in for the real-time test manager server: it hands out the stand-in boards, names
// the folder of its converter tool and encodes sequence parameters. No real-time hardware is driven.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using torneTec.RealTimeTesting.CmnDsRTTMServerInterfacesLib;

namespace RealTimeTestManagerServer
{
    public class RealTimeTestManagerServer : IRTRealTimeTestManagerServer
    {
        public string Version
        {
            get { return "1.8"; }
        }

        public string PythonToolsPath
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(RealTimeTestManagerServer).Assembly.Location), "tools"); }
        }

        public IRTBoard AccessBoard(string BoardName)
        {
            if (string.IsNullOrEmpty(BoardName))
            {
                return null;
            }
            return Board.Get(BoardName);
        }

        public byte[] EncodeToByteStream(object[] Values)
        {
            string[] texts = Array.ConvertAll(Values, value => Convert.ToString(value, CultureInfo.InvariantCulture));
            return Encoding.UTF8.GetBytes(string.Join(";", texts));
        }
    }
}
