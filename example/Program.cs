// Plays the game's part: dotnet run --project example -- SOURCE WORK
using System;
using System.IO;
using GameLoader;
using GameLoader.FileSystem.Utils;
using UnityEngine;

string source = args[0];
string work = Path.GetFullPath(args[1]);
Directory.CreateDirectory(work);
// GameFileSys puts its data and index files under persistentDataPath, and DecompressToFileAndDir
// below writes into that store.
Application.persistentDataPath = work;
GameLog.instance = new GameLog(LogOutputWay.ALL, work);
GameLog.instance.AddLevel(LogLevel.ALL);

string package = Path.Combine(work, "game.pkg");
PkgFileUtils.CompressDir(source, package, 5, true);
Action<long, long> progress = (done, total) => Console.WriteLine("progress {0}/{1}", done, total);
PkgFileUtils.DecompressToDir(Path.Combine(work, "unpacked"), package, progress);
// The same package is unpacked twice: whole into unpacked, and split between the split folder and
// the store.
PkgFileUtils.DecompressToFileAndDir(Path.Combine(work, "split"), package, progress);

NetPack pack = new NetPack();
pack.WriteInt(1001);
pack.WriteString("hello");
pack.WriteLong(1234567890123);
Console.WriteLine("packet " + pack.HexString());

NetPack received = new NetPack();
received.LoadBytes(pack.GetSendBytes());
// The first read is the two-byte length that GetSendBytes puts in front; C# evaluates the
// arguments left to right, so the reads follow the order of the writes.
Console.WriteLine("length {0}, int {1}, string {2}, long {3}",
    received.ReadShort(), received.ReadInt(), received.ReadString(), received.ReadLong());
GameLog.instance.close();
