/*
 * Lists the game's mods by reading every *.module file directly inside the game folder. For each
 * file, the lowercased file name is the mod name, and the playable and uiname lines give the flag
 * and the display name; if a key appears more than once, the last line wins. A bad property value
 * is logged and left at its default. A failure reading the folder or a file is logged and ends the
 * scan, which then returns the mods found so far.
 */
using LantaDor.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;

namespace LantaDor.Mods
{
    public class ModFinder
    {
        public List<ModFileModel> FindMods(string gamePath)
        {
            var mods = new List<ModFileModel>();
            try
            {
                foreach (string file in Directory.GetFiles(gamePath, "*.module"))
                {
                    var playable = false;
                    string uiName = null;
                    string modName = Path.GetFileNameWithoutExtension(file).ToLower();
                    foreach (string line in File.ReadAllLines(file))
                    {
                        if (line.ToLower().StartsWith("playable"))
                        {
                            try
                            {
                                // Takes the text two characters after '=', so "playable = 1"
                                // yields "1". Any nonzero integer means playable, and text that is
                                // not a number is logged and ignored.
                                playable = Convert.ToBoolean(Int32.Parse(line.Substring(line.IndexOf("=") + 2)));
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "Error while parsing playable property of module file");
                            }
                        }
                        if (line.ToLower().StartsWith("uiname"))
                        {
                            try
                            {
                                uiName = line.Substring(line.IndexOf("=") + 2);
                                // Names shorter than three characters or starting with '$' are
                                // replaced: by the vanilla UI name for the vanilla module,
                                // otherwise by the mod name.
                                if (uiName.Length < 3 || uiName[0] == '$')
                                {
                                    if (modName == ModFileModel.vanillaSoulstorm.FileName)
                                    {
                                        uiName = ModFileModel.vanillaSoulstorm.UIName;
                                    }
                                    else
                                    {
                                        uiName = modName;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "Error while parsing uiname property of module file");
                            }
                        }
                    }
                    // A file without a usable uiname line is shown under its mod name.
                    mods.Add(new ModFileModel(modName, uiName ?? modName, playable));
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex, "Error while reading module file");
            }
            return mods;
        }
    }
}
