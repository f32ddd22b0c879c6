// The Windows Forms tests share one UI thread and the stand-in device ports; run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
