/*
 * Parses one argument of the form name=v1,v2 into an uppercased command name and its
 * comma-separated values. For example, -port=COM3,COM4 gives PORT with COM3 and COM4. Text after a
 * second '=' is dropped, and an argument without '=' has no values.
 */
using System;
using System.Collections.Generic;

namespace milador.evvodor
{
    public class CmdLineParam
    {
        private readonly string _command;
        private readonly List<string> _paramParams = new List<string>();

        public CmdLineParam(string rawParam)
        {
            string[] splitResult = rawParam.Split('=');
            if (splitResult != null && splitResult.Length >= 1)
            {
                _command = splitResult[0].ToUpper().Trim(new char[] { ' ', '\t', '-', '/' });
                if (splitResult.Length > 1)
                {
                    foreach (string s in splitResult[1].Split(','))
                    {
                        _paramParams.Add(s);
                    }
                }
            }
        }

        public string Command => _command;

        public List<string> ParamParams => _paramParams;
       
    }
}
