/*
 * Each member's value is a __VSFPROPID frame property id, so casting a member to int yields that
 * id.
 */
using Microsoft.VisualStudio.Shell.Interop;

namespace Jalvara.VisualStudio {
    public enum SPContext {
        Frame = (int)__VSFPROPID.VSFPROPID_SPFrame,
        Project = (int)__VSFPROPID.VSFPROPID_SPProjContext
    }
}
