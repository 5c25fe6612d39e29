// Stand-in for the update server (http://updates.example/downloads/ispiNextTools/), for machines that can't reach it.
// Serves the files of one folder over HTTP on 127.0.0.1: a GET whose path ends in the name of a file in that folder
// gets the file's bytes, anything else 404. The updater reaches it through http_proxy=http://127.0.0.1:PORT.
// Usage: mono UpdateServer.exe <folder> <port>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace UpdateServer
{
    class Program
    {
        static void Main(string[] args)
        {
            string folder = args[0];
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            listener.Start();
            Console.WriteLine("Update server serving " + folder + " on " + listener.LocalEndpoint);

            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    // a proxy request line holds the full URL: GET http://host/path/file HTTP/1.1
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                    while (!String.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }

                    string fileName = requestLine.Length > 1 ? requestLine[1].Substring(requestLine[1].LastIndexOf('/') + 1) : "";
                    string filePath = Path.Combine(folder, fileName);
                    byte[] content = new byte[0];
                    string status = "404 Not Found";
                    if (requestLine[0] == "GET" && fileName != "" && File.Exists(filePath))
                    {
                        content = File.ReadAllBytes(filePath);
                        status = "200 OK";
                    }
                    Console.WriteLine(String.Join(" ", requestLine) + " -> " + status);

                    byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(header, 0, header.Length);
                    stream.Write(content, 0, content.Length);
                }
            }
        }
    }
}
