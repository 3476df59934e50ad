namespace ZALRIVO.CS.SBSlave {
  // Declaration of Event Defined Handler
  public delegate void WriteTextCharHandler(int destSBusAddr, ZALRIVO.CS.SBUtils.IRequestSource reqSource, int txtNumber, int offset, string data);
}
