namespace ValvoNix.Connect.Core.Resolution;

public enum ArtifactFetchStatus { Found, NotFound, Failed }
