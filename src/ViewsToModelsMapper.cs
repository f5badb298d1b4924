/*
 * Collects strings for one current view; SetupView must run first, because it starts a fresh list,
 * and SetupMapping calls made before any view is set are ignored.
 */
using System.Collections.Generic;
using UnityEngine;

public class ViewsToModelsMapper
{

    public List<string> modelsPath { get; private set; }
    public ViewEntity currentView { get; private set; }

    public ViewsToModelsMapper() {
        currentView = null;
        modelsPath = null;
    }
    /// <summary>
    /// A null entity keeps the previous view and its list unchanged.
    /// </summary>
    public void SetupView(ViewEntity entity) { 
        if (entity!=null) {
            currentView = entity;
            modelsPath = new List<string>();
        }
    }

    public void SetupMapping(string associatedModelFilePath) {
        if (currentView!=null) {
            this.modelsPath.Add(associatedModelFilePath);
        }
    }

    /// <summary>
    /// Adds the file entity's id to modelsPath.
    /// </summary>
    public void SetupMapping(FileEntity fileEntity, string filePath) {
        if (currentView != null)
        {
            this.modelsPath.Add(fileEntity.id);
        }
    }
}
