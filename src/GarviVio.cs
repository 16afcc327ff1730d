/*
 * Runs a command-line launcher that either prints usage or version text, lists the value names
 * stored in a saved terminal session under HKEY_CURRENT_USER, or starts one terminal process per
 * window described in an XML file. OpenWindows first reads every window from the XML, then handles
 * each in turn. For each window it overwrites matching session registry values with the window's
 * settings, starts the process with -load, moves its main window, and in a finally block puts the
 * saved values back. Session keys are found by replacing spaces in the profile name with %20.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections;
using System.Xml;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace GarviVio
{
	class Program
	{
		#region user32
		/// <summary>
		/// SetLastError lets the Win32Exception thrown after a failed move pick up the system error
		/// code.
		/// </summary>
		[DllImport("user32.dll", SetLastError=true)]
		static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);
		#endregion user32
	
		/// <summary>
		/// Any first argument that is not a known switch is taken as a config path, so
		/// "BelvinixPutty cfg.xml" behaves like "-f cfg.xml".
		/// </summary>
		static void Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("");
				Console.WriteLine("Usage");
				Console.WriteLine("");
				
				Console.WriteLine("  Get Version Information:");
				Console.WriteLine("  BelvinixPutty -v");
				Console.WriteLine("");
				
				Console.WriteLine("  Get Help Information:");
				Console.WriteLine("  BelvinixPutty -h");
				Console.WriteLine("");
				
				Console.WriteLine("  Get Key Option Information:");
				Console.WriteLine("  BelvinixPutty -k profile_name");
				Console.WriteLine("");
				
				Console.WriteLine("  Open Putty Windows from Config File:");
				Console.WriteLine("  BelvinixPutty -f config_file");
				Console.WriteLine("");
				
				return;
			}
	
			string s_switch = args[0];
			string s_config_file = "";
			string s_profile_name = "";
			
			//verify switch
			switch (s_switch)
			{
				case "-f":
					// -f without a following path falls back to the usage text.
					if (args.Length > 1)
					{
						s_config_file = args[1];
						OpenWindows(s_config_file);
					}
					else
					{
						Console.WriteLine("");
						Console.WriteLine("Usage");
						Console.WriteLine("");
				
						Console.WriteLine("  Get Version Information:");
						Console.WriteLine("  BelvinixPutty -v");
						Console.WriteLine("");
				
						Console.WriteLine("  Get Help Information:");
						Console.WriteLine("  BelvinixPutty -h");
						Console.WriteLine("");
				
						Console.WriteLine("  Get Key Option Information:");
						Console.WriteLine("  BelvinixPutty -k profile_name");
						Console.WriteLine("");
				
						Console.WriteLine("  Open Putty Windows from Config File:");
						Console.WriteLine("  BelvinixPutty -f config_file");
						Console.WriteLine("");
					}
					break;
				case "-v":
					Console.WriteLine("");
					Console.WriteLine("BelvinixPutty v0.0001 (2011-02-14)");
					Console.WriteLine("Created by Alex Example");
					Console.WriteLine("Necessitated by Sam Sample");
					Console.WriteLine("Copyright 2011 BelvinixSoftware");
					Console.WriteLine("");
					Console.WriteLine("PuTTY Rulez!!");
					Console.WriteLine("");
					break;
				case "-k":
					// -k needs a profile name; without one the usage text is printed.
					if (args.Length > 1)					
					{
						s_profile_name = args[1];
						Console.WriteLine("");
						Console.WriteLine("Options:");
						Console.WriteLine("");
						Console.WriteLine(GetValues(s_profile_name));
					}
					else
					{
						Console.WriteLine("");
						Console.WriteLine("Usage");
						Console.WriteLine("");
				
						Console.WriteLine("  Get Version Information:");
						Console.WriteLine("  BelvinixPutty -v");
						Console.WriteLine("");
				
						Console.WriteLine("  Get Help Information:");
						Console.WriteLine("  BelvinixPutty -h");
						Console.WriteLine("");
				
						Console.WriteLine("  Get Key Option Information:");
						Console.WriteLine("  BelvinixPutty -k profile_name");
						Console.WriteLine("");
				
						Console.WriteLine("  Open Putty Windows from Config File:");
						Console.WriteLine("  BelvinixPutty -f config_file");
						Console.WriteLine("");
					}
					break;
				case "-h":
					Console.WriteLine("");
					Console.WriteLine("Usage");
					Console.WriteLine("");
				
					Console.WriteLine("  Get Version Information:");
					Console.WriteLine("  BelvinixPutty -v");
					Console.WriteLine("");
				
					Console.WriteLine("  Get Help Information:");
					Console.WriteLine("  BelvinixPutty -h");
					Console.WriteLine("");
				
					Console.WriteLine("  Get Key Option Information:");
					Console.WriteLine("  BelvinixPutty -k profile_name");
					Console.WriteLine("");
				
					Console.WriteLine("  Open Putty Windows from Config File:");
					Console.WriteLine("  BelvinixPutty -f config_file");
					Console.WriteLine("");
					break;
				default:
					s_config_file = args[0];
					OpenWindows(s_config_file);
					break;
			}
		}

		static private void OpenWindows(string s_config_file)
		{
			try
			{
				string s_putty_location = "";
				
				ArrayList alWindows = new ArrayList();
		
				XmlDocument xDoc = new XmlDocument();
				// A missing or malformed file throws here and ends up in the single error message
				// at the end of this method.
				xDoc.Load(s_config_file);
		
				XmlElement xRoot = xDoc.DocumentElement;
				// The absolute path matches only when the document root is named PuttyConfig; any
				// other root yields no nodes, and nothing is launched.
				XmlNodeList xConfigs = xRoot.SelectNodes("/PuttyConfig");
				
				foreach (XmlNode xConfig in xConfigs)
				{
					s_putty_location = xConfig["PuttyLocation"].InnerText;
					
					XmlNodeList xWindows = xConfig.SelectNodes("PuttyWindow");
					
					foreach (XmlNode xWindow in xWindows)
					{
						Hashtable htWindow = new Hashtable();
						
						XmlNodeList xChildren = xWindow.ChildNodes;
						
						// Each child element's name becomes a key and a later duplicate overwrites
						// an earlier one, e.g. <Profile>web</Profile><Top>10</Top> gives {Profile:
						// "web", Top: "10"}.
						foreach (XmlNode xChild in xChildren)
						{
							htWindow[xChild.Name] = xChild.InnerText;
						}

						alWindows.Add(htWindow);
					}
				}
				
				// Launching starts only after the whole file is parsed, so a parse error launches
				// no windows.
				for (int i = 0; i < alWindows.Count; i++)
				{
					Hashtable htWindow = (Hashtable)alWindows[i];
					
					//get the session name
					string s_profile_name = (string)htWindow["Profile"];
					// A profile named "my server" is looked up under the key "my%20server".
					string s_profile_key = s_profile_name.Replace(" ", "%20");
					
					//get the window coordinates
					int y = Convert.ToInt32(htWindow["Top"]);
					int x = Convert.ToInt32(htWindow["Left"]);
					
					//create process
					Process pPutty = new Process();
					pPutty.StartInfo.FileName = s_putty_location;
					// Embedded double quotes are backslash-escaped and the name is wrapped in
					// quotes, so names containing spaces stay one argument.
					pPutty.StartInfo.Arguments = "-load \"" + s_profile_name.Replace("\"", "\\\"") + "\"";
					
		            RegistryKey rkUser = Registry.CurrentUser;
		            // The key is opened writable because its values are overwritten and restored
		            // below; if the session does not exist, this returns null.
		            RegistryKey rkSession = rkUser.OpenSubKey("Software\\SimonTatham\\PuTTY\\Sessions\\" + s_profile_key, true);

					Hashtable htStoredKeys = new Hashtable();
					
					// Only names already present in the session can be overridden, and their
					// current values are saved first so they can be restored.
					foreach (string s_current_key in rkSession.GetValueNames())
					{
						if (htWindow.ContainsKey(s_current_key))
						{
							htStoredKeys[s_current_key] = rkSession.GetValue(s_current_key);
						}
					}
					
					try
					{
						foreach (string s_key_name in htStoredKeys.Keys)
						{
							// The stored kind is kept: a DWORD value gets the XML text as an int,
							// e.g. "1" becomes 1, and every other kind gets it as a string.
							if (rkSession.GetValueKind(s_key_name) == RegistryValueKind.DWord)
							{
								rkSession.SetValue(s_key_name, Convert.ToInt32(htWindow[s_key_name]));
							}
							else
							{
								rkSession.SetValue(s_key_name, Convert.ToString(htWindow[s_key_name]));
							}
						}

						// The process starts only after the overrides are written, so it loads the
						// changed session.
						pPutty.Start();
						// Waiting for input idle means the main window handle exists before it is
						// moved and before the originals are restored.
						pPutty.WaitForInputIdle();

			            // Width and height are always 800; only the position comes from the XML.
			            bool success = MoveWindow(pPutty.MainWindowHandle, x, y, 800, 800, true);
			            // If this throws, the finally block still restores the values, and then
			            // the outer catch stops any remaining windows.
			            if(!success) throw new System.ComponentModel.Win32Exception();				
					}
					finally
					{
						foreach (string s_key_name in htStoredKeys.Keys)
						{
							rkSession.SetValue(s_key_name, htStoredKeys[s_key_name]);
						}
					}
				}
			}
			catch (Exception)
			{
				// Every exception in the method, whatever its cause, produces this one message.
				Console.WriteLine("\nERROR [The System Cannot Find Your Profile File OR Your Profile File is Formatted Incorrectly.]\n");
			}
		}

		/// <summary>
		/// Builds one " - name" line for each value name in the session's registry key.
		/// </summary>
		static private string GetValues(string s_profile_name)
		{
			string s_values = "";
			
			string s_profile_key = s_profile_name.Replace(" ", "%20");
			
		    RegistryKey rkUser = Registry.CurrentUser;
		    // For an absent session, OpenSubKey returns null, the enumeration below throws, and
		    // the catch appends the error line.
		    RegistryKey rkSession = rkUser.OpenSubKey("Software\\SimonTatham\\PuTTY\\Sessions\\" + s_profile_key, true);
		    
		    try
		    {
			    foreach (string s_current_key in rkSession.GetValueNames())
			    {
					s_values = s_values + " - " + s_current_key + "\n";
			    }
		    }
		    catch (Exception)
		    {			    
				s_values += "ERROR [Please specify an EXISTING USER-CREATED profile.]\n";
		    }
		    
		    // A session with no values yields an empty string.
		    return s_values;
		}
	}
}
