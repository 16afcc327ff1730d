/*
 * Tests the built program end to end by running its executable under mono with command-line
 * arguments and checking its captured standard output. For each test, the constructor creates a
 * session key under the current user's registry and Dispose deletes it, so the listing and config
 * tests read known values. The config test also checks that a run leaves that key's values as they
 * were.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace GarviVio.Tests
{
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// The tests pass the profile as "Belvinix Test" and expect to read this key, so the space
		/// appears as %20 in the subkey name.
		/// </summary>
		const string SessionKey = @"Software\SimonTatham\PuTTY\Sessions\Belvinix%20Test";
		static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

		public ProgramTests()
		{
			RegistryKey key = Registry.CurrentUser.CreateSubKey(SessionKey);
			key.SetValue("HostName", "example.test");
			// An int is stored as a DWord, and AssertSessionRestored checks both that value kind
			// and the value.
			key.SetValue("PortNumber", 22);
			key.Close();
		}

		public void Dispose()
		{
			// Passing false means no exception is thrown if the key is already gone.
			Registry.CurrentUser.DeleteSubKeyTree(SessionKey, false);
		}

		static string Run(string args)
		{
			// The path is quoted so that spaces in the base directory stay a single argument.
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "BelvinixPutty.exe") + "\" " + args);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using (Process process = Process.Start(info))
			{
				// Output is read to the end before WaitForExit, so a full pipe buffer cannot block
				// the child process.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		[Fact]
		public void NoArgumentPrintsUsage()
		{
			string output = Run("");
			Assert.Contains("Usage", output);
			Assert.Contains("BelvinixPutty -k profile_name", output);
			Assert.Contains("BelvinixPutty -f config_file", output);
		}

		[Fact]
		public void VersionPrintsVersionLines()
		{
			string output = Run("-v");
			Assert.Contains("BelvinixPutty v0.0001 (2011-02-14)", output);
			Assert.Contains("Copyright 2011 BelvinixSoftware", output);
		}

		[Fact]
		public void KeyOptionsListSessionValueNames()
		{
			string output = Run("-k \"Belvinix Test\"");
			Assert.Contains(" - HostName\n", output);
			Assert.Contains(" - PortNumber\n", output);
		}

		[Fact]
		public void KeyOptionsOfMissingSessionPrintError()
		{
			Assert.Contains("ERROR [Please specify an EXISTING USER-CREATED profile.]", Run("-k \"Belvinix Missing\""));
		}

		[Fact]
		public void ConfigOpensEachWindowAndRestoresSession()
		{
			string putty = Path.GetFullPath(Path.Combine(Folder, "../../../../stubs/putty"));
			string config = Path.Combine(Folder, "windows-test.xml");
			string windows = "<PuttyWindow><Profile>Belvinix Test</Profile><Top>10</Top><Left>20</Left><HostName>other.test</HostName><PortNumber>2222</PortNumber></PuttyWindow>"
				+ "<PuttyWindow><Profile>Belvinix Test</Profile><Top>30</Top><Left>840</Left></PuttyWindow></PuttyConfig>";
			File.WriteAllText(config, "<PuttyConfig><PuttyLocation>" + putty + "</PuttyLocation>" + windows);

			string output = Run("-f \"" + config + "\"");

			// Splitting on the line and subtracting one counts how often it occurs: two windows
			// give three pieces, so the count is 2.
			Assert.Equal(2, output.Split(new[] { "putty: [-load] [Belvinix Test]\n" }, StringSplitOptions.None).Length - 1);
			// Left maps to x and Top to y, so Left 20 and Top 10 give x=20 y=10.
			Assert.Contains("MoveWindow handle=0 x=20 y=10 width=800 height=800", output);
			Assert.Contains("MoveWindow handle=0 x=840 y=30 width=800 height=800", output);
			AssertSessionRestored();

			// Even when the configured executable path does not exist, the run must print the
			// error and still leave the session values unchanged.
			File.WriteAllText(config, "<PuttyConfig><PuttyLocation>" + putty + "-missing</PuttyLocation>" + windows);
			Assert.Contains("ERROR [The System Cannot Find Your Profile File", Run("-f \"" + config + "\""));
			AssertSessionRestored();
		}

		static void AssertSessionRestored()
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SessionKey))
			{
				Assert.Equal("example.test", key.GetValue("HostName"));
				Assert.Equal(22, key.GetValue("PortNumber"));
				Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("PortNumber"));
			}
		}

		[Fact]
		public void MissingConfigFilePrintsError()
		{
			Assert.Contains("ERROR [The System Cannot Find Your Profile File OR Your Profile File is Formatted Incorrectly.]", Run("no-such-config.xml"));
		}
	}
}
