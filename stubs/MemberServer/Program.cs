// Stand-in for the Seltetix member server: see SeltetixMemberServer.cs.
using Seltetix.MemberServer;

SeltetixMemberServer.Build(args).Run();
