// Stand-in for Fortify Your Base, another mod: an empty melon of that name, which the host registers
// on request.
using MelonLoader;

namespace FortifyYourBase
{
    public sealed class FortifyMod : MelonMod
    {
        public FortifyMod() => Info = new MelonInfoAttribute(typeof(FortifyMod), "Fortify Your Base", "1.0.0", null);
    }
}
