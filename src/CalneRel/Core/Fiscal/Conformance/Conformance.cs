// ReceiptBlock.cs imports this namespace; nothing in the repo declares a member of it yet.
namespace CalneRel.Core.Fiscal.Conformance;
