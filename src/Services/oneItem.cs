/*
 * Plain data record with public fields: an id, type, device, input and variable name,
 * start/stop/step values, cycle and delay counts, untyped options, nested child items and a
 * two-level string output map.
 */
using System.Collections.Generic;

namespace agilent_test.Services
{
    public class oneItem
    {
        public int id = 0;
        public string type = "";
        public string device = "";
        public string input = "";
        public string variableName = "";
        public double start = 0;
        public double stop = 0;
        public double step = 0;
        public int cycles = 0;
        public int delay = 0;
        public object options;
        public List<oneItem> childs;
        public Dictionary<string, Dictionary<string, string>> output;
    }
}
