namespace Steamworks { }
