<%@ WebHandler Language="C#" Class="FeatureConfigEntry" %>
