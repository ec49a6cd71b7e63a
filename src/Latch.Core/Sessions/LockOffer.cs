namespace Latch.Core.Sessions;
