Notes
