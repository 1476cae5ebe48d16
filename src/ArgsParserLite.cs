/*
 * Splits command-line arguments of the form /NAME=value into a name-to-value dictionary. The
 * constructors take either the process's own arguments or a given array. Only the ones that take
 * strictMode run ParseParameters and fill Options. In strict mode any malformed argument makes
 * construction throw a FormatException.
 */
using System;
using System.Collections.Generic;

namespace DimInsHelper
{
    class ArgsParserLite
    {
        /// <summary>
        /// Raw arguments in order. When they are read from the process command line, the program
        /// path at index 0 is left out.
        /// </summary>
        string[] parameters = null;

        public string[] Parameters
        {
            get { return parameters; }
        }

        Dictionary<string, string> options = new Dictionary<string, string>();
        public Dictionary<string, string> Options
        {
            get { return options; }

        }

        bool strictMode = true;

        public ArgsParserLite()
        {
            string[] param = Environment.GetCommandLineArgs();
            this.parameters = new string[param.Length - 1];
            for (int i = 1; i < param.Length; i++)
            {
                this.parameters[i - 1] = param[i];
            }
        }

        public ArgsParserLite(bool strictMode)
            : this()
        {
            this.strictMode = strictMode;
            this.options = ParseParameters(parameters);
        }

        public ArgsParserLite(string[] parameters)
        {
            this.parameters = parameters;
        }

        public ArgsParserLite(string[] parameters, bool strictMode)
            : this(parameters)
        {
            this.strictMode = strictMode;
            this.options = ParseParameters(parameters);
        }

        private Dictionary<string, string> ParseParameters(string[] parameters)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            List<string> badParameters = new List<string>();

            for (int i = 0; i < parameters.Length; i++)
            {
                // A limit of two keeps any later '=' signs in the value, so /DEST=C:\a=b gives
                // name DEST and value C:\a=b, and /X= gives an empty value.
                string[] parameterValue = parameters[i].Split(new char[] { '=' }, 2);

                // An argument with no leading slash or no '=' at all is collected as bad and is
                // not stored.
                if (!parameters[i].StartsWith("/", StringComparison.Ordinal) || parameterValue.Length < 2)
                {
                    badParameters.Add(parameters[i]);
                    continue;
                }

                // The slash is stripped and keys are case-sensitive. A repeated name keeps its
                // last value.
                options[parameterValue[0].Substring(1)] = parameterValue[1];
            }

            // In lenient mode bad arguments are dropped silently. In strict mode they are all
            // carried in the exception's Data under relatedParameters.
            if (badParameters.Count != 0 && strictMode)
            {
                throw new FormatException("Legalább az egyik bemeneti paraméter formátuma hibás.") { Data = { { "relatedParameters", badParameters } } };
            }

            return options;
        }

        public bool hasParameter(string parameter)
        {
            if (Options.ContainsKey(parameter))
                return true;
            else
                return false;
        }

        public string ParameterValue(string parameter)
        {
            if (hasParameter(parameter))
                return Options[parameter];
             else
                 throw new KeyNotFoundException("A paraméter nem létezik.");
        }

    }
}
