using System;
using System.Collections.Generic;
using torbetra.Common.ControlModel;

namespace torbetra.Common.Validator
{
    public static class ProtoValidator
    {
        public static string ProcessReport(List<BaseControl> controls)
        {
            throw new NotImplementedException();
        }
    }
}
