// The stand-in phone (stubs/Device) starts activities and reads the screen through the members
// that Android keeps to itself.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Device")]
