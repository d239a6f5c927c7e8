/*
 * Looks up options written as --name:value in the raw argument array and returns a default when
 * none matches.
 */
namespace Mivavan.Clients.Windows.Stub
{
    public class CommandLineArguments
    {
        private readonly string[] _args;

        public CommandLineArguments(string[] args)
        {
            _args = args;
        }

        public string GetOptionValue(string optionName, string defaultValue)
        {
            // For "boot" the prefix is "--boot:", so "--boot:x.xml" yields "x.xml"; the first
            // matching argument wins.
            string optionNameWithPrefix = "--" + optionName + ":";
            foreach (string arg in _args)
            {
                if (arg.StartsWith(optionNameWithPrefix))
                    return arg.Replace(optionNameWithPrefix, string.Empty);
            }
            return defaultValue;
        }
    }
}
