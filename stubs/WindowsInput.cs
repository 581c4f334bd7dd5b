// Stand-in for the InputSimulator library, which no package source here serves: the client only
// imports its two namespaces and calls none of its members, so they are declared empty.
namespace WindowsInput { }
namespace WindowsInput.Native { }
