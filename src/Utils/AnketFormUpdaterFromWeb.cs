using System;

namespace torbetra.Utils
{
    public static class AnketFormUpdaterFromWeb
    {
        public static void Update()
        {
            throw new NotImplementedException();
        }
    }
}
