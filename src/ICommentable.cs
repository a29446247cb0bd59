/*
 * Lets an object expose a text buffer that update steps append notes to.
 */
using System.Text;

namespace Update2VersionBase
{
    public interface ICommentable
    {
        StringBuilder Comments { get;}
    }
}
